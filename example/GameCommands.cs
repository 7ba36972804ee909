using System;
using System.Globalization;
using UnityEngine;

namespace PetCompanion.Example
{
    // The game's part of the world: commands that build or change the game's objects in the level.
    public partial class Host
    {
        /// <summary>The enemy made last by `enemy` (read by chase/attack/ehurt/kill).</summary>
        public EnemyParent LastEnemy;
        /// <summary>The valuable made last by `valuable`.</summary>
        public ValuableObject LastValuable;

        private void AddGameCommands()
        {
            // enemy NAME X Z: an enemy spawned in the level, targeting the local player (roaming).
            _commands["enemy"] = a =>
            {
                LastEnemy = GameHost.CreateEnemy(a[0], new Vector3(F(a[1]), 0f, F(a[2])));
                Step(FrameTime);
                return "enemy " + a[0] + " at " + Fmt(LastEnemy.transform.position);
            };
            _commands["chase"] = a => SetEnemyState(global::EnemyState.Chase);
            _commands["attack"] = a => SetEnemyState(global::EnemyState.Attack);
            // ehurt N: the last enemy takes N damage (hit from the player's side); kill: it dies.
            _commands["ehurt"] = a =>
            {
                if (LastEnemy == null) return "no enemy";
                Enemy e = LastEnemy.Enemy;
                e.Health.Hurt(int.Parse(a[0], CultureInfo.InvariantCulture), e.transform.position - Player.transform.position);
                Step(FrameTime);
                return "enemy health " + e.Health.healthCurrent + (e.Health.dead ? " (dead)" : "");
            };
            _commands["kill"] = a =>
            {
                if (LastEnemy == null) return "no enemy";
                Enemy e = LastEnemy.Enemy;
                e.Health.Death(e.transform.position - Player.transform.position);
                Step(FrameTime);
                return "enemy " + LastEnemy.enemyName + " killed";
            };
            // valuable NAME VALUE X Z: loot worth VALUE dollars on the ground.
            _commands["valuable"] = a =>
            {
                LastValuable = GameHost.CreateValuable(a[0], F(a[1]), new Vector3(F(a[2]), 0f, F(a[3])));
                Step(FrameTime);
                return "valuable " + a[0] + " $" + LastValuable.dollarValueCurrent + " at " + Fmt(LastValuable.transform.position);
            };
            // item NAME TYPE VALUE [X Z]: an item (shop stock in the shop) 1.5 m ahead of the player or at X Z.
            _commands["item"] = a =>
            {
                var type = (SemiFunc.itemType)Enum.Parse(typeof(SemiFunc.itemType), a[1], true);
                Vector3 at = a.Length >= 5 ? new Vector3(F(a[3]), 0f, F(a[4]))
                    : Player.transform.position + Player.transform.forward * 1.5f;
                ItemAttributes ia = GameHost.CreateItem(a[0], type, int.Parse(a[2], CultureInfo.InvariantCulture), at, SemiFunc.RunIsShop());
                Step(FrameTime);
                return "item " + a[0] + " " + type + " $" + ia.value + (ia.shopItem ? " (for sale)" : "") + " at " + Fmt(ia.transform.position);
            };
            // money N: the run's currency (what the shop spends).
            _commands["money"] = a =>
            {
                StatsManager.instance.runStats["currency"] = int.Parse(a[0], CultureInfo.InvariantCulture);
                Step(FrameTime);
                return "money " + SemiFunc.StatGetRunCurrency();
            };
            // upgrade KIND: the player buys one upgrade tier (speed, jump, stamina, health, strength, range, throw).
            _commands["upgrade"] = a =>
            {
                int tier = GameHost.Upgrade(Player, a[0]);
                Step(1f);
                return tier < 0 ? "no upgrade " + a[0] : "upgrade " + a[0] + " tier " + tier;
            };
            // menu main|lobby|esc|settings|cosmetics: opens that game page (its Start runs on the next frame).
            _commands["menu"] = a =>
            {
                GameHost.OpenMenu(a[0]);
                Step(FrameTime * 2);
                return MenuText();
            };
            // menuclick TEXT: presses the button with that label on the open pages (top page first).
            _commands["menuclick"] = a =>
            {
                string label = string.Join(" ", a);
                MenuButton b = FindMenuButton(label);
                if (b == null) return "no menu button " + label;
                b.OnSelect();
                Step(FrameTime * 2);
                return MenuText();
            };
            // menuclose: closes the top page (the Back key).
            _commands["menuclose"] = a =>
            {
                MenuManager.instance.PageCloseTop();
                Step(FrameTime * 2);
                return MenuText();
            };
            // cosmetic ID: on the customize page, equips or removes cosmetic ID.
            _commands["cosmetic"] = a =>
            {
                var page = MenuManager.instance.currentMenuPage as MenuPageCosmetics;
                if (page == null) return "the customize page is not open";
                page.ToggleCosmetic(int.Parse(a[0], CultureInfo.InvariantCulture));
                Step(FrameTime);
                return "equipped " + string.Join(",", MetaManager.instance.cosmeticEquipped);
            };
        }

        private MenuButton FindMenuButton(string label)
        {
            var pages = MenuManager.instance.openPages;
            for (int i = pages.Count - 1; i >= 0; i--)
            {
                if (pages[i] == null) continue;
                foreach (MenuButton b in pages[i].GetComponentsInChildren<MenuButton>(true))
                    if (b.buttonText != null && string.Equals(b.buttonText.text, label, StringComparison.OrdinalIgnoreCase)) return b;
            }
            return null;
        }

        /// <summary>The open menu pages (top last) with their buttons' labels and positions.</summary>
        public string MenuText()
        {
            var sb = new System.Text.StringBuilder();
            foreach (MenuPage p in MenuManager.instance.openPages)
            {
                if (p == null) continue;
                sb.Append("page ").Append(p.menuPageIndex).Append(p == MenuManager.instance.currentMenuPage ? " (current)" : "").Append(':');
                foreach (MenuButton b in p.GetComponentsInChildren<MenuButton>(true))
                    sb.Append(" [").Append(b.buttonText != null ? b.buttonText.text : b.buttonTextString).Append(' ')
                      .Append(Fmt(b.rectTransform.localPosition)).Append(']');
                sb.AppendLine();
            }
            return sb.Length == 0 ? "no menu page open" : sb.ToString().TrimEnd();
        }

        private string SetEnemyState(EnemyState s)
        {
            if (LastEnemy == null) return "no enemy";
            LastEnemy.Enemy.CurrentState = s;
            Step(FrameTime);
            return "enemy " + LastEnemy.enemyName + " " + s;
        }
    }
}
