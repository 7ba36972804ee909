using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PetCompanion.Example;
using UnityEngine;
using Xunit;

namespace PetCompanion.Tests
{
    /// <summary>
    /// Job 29: two clients in one room through the relay stand-in (a child process). Alice is the host in
    /// this process and the master; Bob is a second example process fed commands on its standard input
    /// (the engine is process-wide, so two hosts can't share one process).
    /// </summary>
    public sealed class NetTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "petcompanion-net-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder _bobOut = new StringBuilder();
        private Process _relay, _bob;
        private Host _alice;

        /// <summary>Runs a command in Bob's process and returns what it printed, then the room's players (which mark its end).</summary>
        private string Bob(string line)
        {
            int from;
            lock (_bobOut) from = _bobOut.Length;
            _bob.StandardInput.WriteLine(line);
            _bob.StandardInput.WriteLine("players");
            var wall = Stopwatch.StartNew();
            while (wall.Elapsed.TotalSeconds < 30)
            {
                lock (_bobOut)
                {
                    string s = _bobOut.ToString(from, _bobOut.Length - from);
                    if (Regex.IsMatch(s, @"^> players\r?\n(.*\n)*#\d+ 'Bob' local.*\n", RegexOptions.Multiline)) return s;
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException("Bob did not finish: " + line);
        }

        /// <summary>Runs Alice's frames until what she shows holds (what Bob sent arrives in wall-clock time).</summary>
        private void AliceUntil(Func<bool> shown)
        {
            var wall = Stopwatch.StartNew();
            while (!shown() && wall.Elapsed.TotalSeconds < 15)
            {
                _alice.Run("wait 0.1");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void TwoClientsSeeEachOthersPetsThroughTheRelay()
        {
            _relay = Children.Start("relay.dll", true, "0", "--exit-after", "120");
            string at = _relay.StandardOutput.ReadLine().Split(' ').Last();   // "[relay] listening on 127.0.0.1:N"
            _alice = new Host(Path.Combine(_root, "alice"), "Alice", at);
            _alice.Run("wait 1");
            _bob = Children.Start("example.dll", true, "--root", Path.Combine(_root, "bob"), "--name", "Bob", "--join", at);
            _bob.OutputDataReceived += (s, e) => { lock (_bobOut) _bobOut.AppendLine(e.Data); };
            _bob.BeginOutputReadLine();

            // Both publish their pet's properties; each shows the other's pet with its model; the host has the mod.
            string bob = Bob("wait 2");
            Assert.Matches(@"#1 'Alice' master pet\.model=Player pet\.outfit=\[[\d,]+\] pet\.ver=1 pet\.vit=\[[\d,]+\]", bob);
            Assert.Contains("Pet spawned (local=False, brain=False) for Alice model=Player", bob);
            Assert.Contains("Host has Pet Companion: True", _bobOut.ToString());
            AliceUntil(() => GameObject.Find("Pet_Bob") != null);
            Assert.Matches(@"#2 'Bob' pet\.model=Player pet\.outfit=\[[\d,]+\] pet\.ver=1 pet\.vit=\[[\d,]+\]", _alice.Run("players"));

            // Bob walks off: his avatar goes with him and his pet's puppet follows his pet (event 183).
            Bob("walk 12 6");
            Match pet = Regex.Match(Bob("scene"), @"Pet_Bob \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            var bobsPet = new Vector3(float.Parse(pet.Groups[1].Value, CultureInfo.InvariantCulture), 0f,
                float.Parse(pet.Groups[2].Value, CultureInfo.InvariantCulture));
            Func<Vector3> puppet = () => Vector3.ProjectOnPlane(GameObject.Find("Pet_Bob").transform.position, Vector3.up);
            Func<Vector3> avatar = () => GameObject.Find("Player - Bob").transform.position;
            AliceUntil(() => avatar() == new Vector3(12f, 0f, 6f) && Vector3.Distance(puppet(), bobsPet) < 1f);
            Assert.Equal(new Vector3(12f, 0f, 6f), avatar());
            Assert.True(Vector3.Distance(puppet(), bobsPet) < 1f, "Bob's pet at " + bobsPet + ", shown at " + puppet());

            // Bob calls his pet: the line it says shows in its bubble on Alice's screen (event 184).
            string said = Regex.Matches(Bob("key Y"), @"Pet voice speaks \[[^\]]*\]: (.+)").Last().Groups[1].Value.Trim();
            _alice.Run("look 10 1 5");
            AliceUntil(() => _alice.Run("screen").Contains("Box '" + said));
            Assert.Contains("Box '" + said, _alice.Run("screen"));

            // Alice's F4 Players tab lists both; its hide switch hides Bob's pet here only.
            _alice.Run("key F4");
            _alice.Run("click 606 434");
            string tab = _alice.Run("screen");
            Assert.Contains("Draw 'Alice  (You)'", tab);
            Assert.Contains("Draw 'Bob'", tab);
            _alice.Run("click 1074 470");
            _alice.Run("key F4");
            _alice.Run("wait 1");
            Assert.Null(GameObject.Find("Pet_Bob"));
            Assert.Contains("Pet_Alice", Bob("scene"));
        }

        public void Dispose()
        {
            _alice?.Dispose();
            Children.Stop(_bob);
            Children.Stop(_relay);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }
    }
}
