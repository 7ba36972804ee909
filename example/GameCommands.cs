using System;
using UnityEngine;

namespace PetCompanion.Example
{
    // The game's part of the world: commands that build or change the game's objects in the level.
    public partial class Host
    {
        private void AddGameCommands()
        {
        }
    }
}
