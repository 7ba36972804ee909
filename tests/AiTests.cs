using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PetCompanion.Example;
using UnityEngine;
using Xunit;

namespace PetCompanion.Tests
{
    /// <summary>
    /// The AI jobs against the AI service stand-in (stubs/ai-server, a child process on a free
    /// 127.0.0.1 port). The plug-in is pointed at it by its .cfg, written before the host boots.
    /// </summary>
    public sealed class AiTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "petcompanion-ai-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _servers = new List<Process>();
        private Host H;
        private int _boots;

        /// <summary>Starts an AI service stand-in and returns its base URL.</summary>
        private string Server(params string[] options)
        {
            string url = Children.AiServer(out Process p, options);
            _servers.Add(p);
            return url;
        }

        /// <summary>A fresh host whose .cfg turns the AI on with the given [4.AI] lines.</summary>
        private void Boot(string aiLines)
        {
            H?.Dispose();
            string root = _root + "-" + ++_boots;
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.branonix.repo.petcompanion.cfg"),
                "[4.AI]\nAI pet = true\n" + aiLines + "\n");
            H = new Host(root);
            Run("wait 1");
        }

        private string Run(params string[] lines) => string.Concat(lines.Select(H.Run));

        // Clicks the middle of what is drawn with exactly this text (or, with field, the text box on its row).
        private void Click(string text, bool field = false)
        {
            GUIHost.DrawItem d = GUIHost.Find(text).First(x => x.Text == text);
            if (field) d = GUIHost.Drawn.First(x => x.Kind == "TextField" && Math.Abs(x.Rect.center.y - d.Rect.center.y) < 10);
            Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", d.Rect.center.x, d.Rect.center.y));
        }

        [Fact] // job 24
        public void GameChatAndChatBarGetRepliesWithMoodAndAct()
        {
            Boot("LLM base URL = " + Server());
            // Anger fades fast (0.55 a second): shown at once, calm again 2 s later.
            Assert.Contains("\\nangry  |  Player'", Run("chat I am angry", "wait 0.5", "screen"));
            Assert.Contains("\\ncalm  |  Player'", Run("wait 2", "screen"));
            string o = Run("chat please dance, I am happy", "wait 0.5");
            Assert.Contains("Pet AI reply: say=You said \"please dance, I am happy\", Player. Doing dance! I feel happy. mood=happy act=dance", o);
            string screen = Run("screen");
            Assert.Contains("Box 'You said \"please dance, I am happy\", Player. Doing dance! I feel happy.'", screen);
            Assert.Contains("\\nhappy  |  Player'", screen);
            Assert.Contains("Pet gesture: start Dance", o + Run("wait 5"));      // once the idle act it is in ends
            o = Run("key T", "type wave to me", "key Return", "wait 0.5");
            Assert.Contains("Pet AI reply: say=You said \"wave to me\", Player. Doing wave! mood=neutral act=wave", o);
        }

        [Fact] // job 25
        public void GameEventGetsAnAiReply()
        {
            Boot("LLM base URL = " + Server() + "\nAI usage = All events");
            // The pet takes no event in its first 8 s.
            string o = Run("wait 8", "enemy Huntsman 8 8", "chase", "wait 1");
            Match m = Regex.Match(o, @"Pet AI reply: say=(Oh, \w+! [^\n]+) mood=\w+ act=\w+");
            Assert.True(m.Success, o);
            Assert.Contains("Pet voice speaks [en-US]: " + m.Groups[1].Value + "\n", o);
        }

        [Fact] // job 26
        public void HeldTalkKeyRecordsTheMicrophoneAndTheReplyFollows()
        {
            string wav = _root + "-speech.wav";
            Children.Start("ai-server.dll", false, "--say", "please dance for me", wav).WaitForExit();
            Boot("LLM base URL = " + Server());
            string o = Run("mic " + wav, "hold V", "wait 2", "release V", "wait 0.5");
            Assert.Contains("Pet AI heard: please dance for me", o);
            Assert.Contains("Pet AI reply: say=You said \"please dance for me\", Player. Doing dance!", o);
        }

        [Fact] // job 27
        public void PetVoiceIsCloudSpeechThenChatFormOn404ElseBuiltIn()
        {
            string ai = Server();
            Boot("LLM base URL = " + ai + "\nCloud text to speech URL = " + ai);
            Assert.Matches(@"PetCloudVoice plays clip \(\d\.\d\d s\)", Run("chat hello there", "wait 0.5", "sounds"));

            Boot("LLM base URL = " + ai + "\nCloud text to speech URL = " + Server("--no-speech"));
            string o = Run("chat hello there", "wait 0.5");
            Assert.Contains("Pet voice: /audio/speech not found, switching to chat style text to speech", o);
            Assert.Matches(@"PetCloudVoice plays PetCloudVoice \(\d\.\d\d s\)", Run("sounds"));

            Boot("LLM base URL = " + ai);
            o = Run("chat hello there", "wait 0.5");
            Assert.Contains("Pet voice speaks [en-US]: You said \"hello there\", Player.", o);
            Assert.Contains("speaks: You said \"hello there\", Player.", Run("sounds"));
        }

        [Fact] // job 28
        public void AiTabTestButtonShowsErrorWithHintThenOk()
        {
            string url = Server("--key", "k1");
            Boot("LLM base URL = " + url + "\nCloud text to speech URL = " + url + "\nText to speech API key = k2");
            Run("key F4");
            Click("AI Brain");
            Click("AI chat");
            Run("scroll 7");
            Click("Test");
            Run("wait 0.5");
            string screen = Run("screen");
            Assert.Contains("'The API key is wrong, missing or has no permission'", screen);
            Assert.Contains("'HTTP 401 Incorrect API key provided'", screen);
            Click("LLM API key", field: true);
            Run("type k1");
            Click("Test");
            Assert.Matches(@"Draw 'Works  \d\.\ds'", Run("wait 0.5", "screen"));
            // The voice test's own key is wrong: its speech error gets the same hint.
            Run("scroll 40");
            Click("Cloud voice (text to speech)");
            Run("scroll 40");
            Click("Test");
            Assert.Contains("'The API key is wrong, missing or has no permission'", Run("wait 2", "screen"));
            // Closing the menu keeps the key in this host's own keys.cfg, not in the profile.
            Run("key Escape", "key F4");
            Assert.Contains("LLM API key = k1", File.ReadAllText(Path.Combine(H.Root, "AppData", "PetCompanion", "keys.cfg")));
        }

        public void Dispose()
        {
            H?.Dispose();
            _servers.ForEach(Children.Stop);
            for (int i = 1; i <= _boots; i++)
                try { Directory.Delete(_root + "-" + i, true); } catch (IOException) { }
            try { File.Delete(_root + "-speech.wav"); } catch (IOException) { }
        }
    }
}
