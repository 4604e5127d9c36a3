using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ancient.Dialogue;
using Ancient.Economy;
using Ancient.NPC;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;

namespace Ancient.Tests
{
    /// <summary>Jobs 25 to 28 of jobs.md: talk, relationships and gossip, hiring by talk, NPC daily life.</summary>
    public class TalkTests
    {
        /// <summary>E on a townsperson opens the panel with a greeting; typed lines, news, a gift and Leave.</summary>
        [Fact]
        public void Talk_GreetingTypedLineNewsGiftAndLeave()
        {
            using var rig = new Rig();
            rig.SetHour(10);
            var body = Body(rig, r => r.Role == NpcRole.Townsfolk);
            var npc = body.Record;
            var talk = rig.Gm.Talk;

            Open(rig, body);
            Assert.True(rig.Gm.MenuOpen);
            Assert.Contains(npc.Name + ", " + npc.Title, rig.Screen);
            Assert.Contains("[Leave (Esc)]", rig.Screen);
            // The opener is hidden; the greeting is the first line shown.
            Assert.Equal(2, talk.Turns.Count);
            Assert.True(talk.Turns[0].Hidden && !talk.Turns[1].FromPlayer);
            Assert.Contains(npc.Name + ": \"" + talk.Turns[1].Text + "\"", rig.Screen);

            // A blank line is not sent: the Say button stays disabled and Enter does nothing.
            rig.Say("   ");
            Assert.Equal(2, talk.Turns.Count);
            Assert.Contains("[Say]*", rig.Screen);

            rig.Say("Good day to you.");
            Assert.Equal(4, talk.Turns.Count);
            Assert.Contains("You: \"Good day to you.\"", rig.Screen);
            Assert.False(talk.Turns[3].FromPlayer);

            // Long lines are cut to 300 characters before anyone hears them.
            rig.Say(new string('a', 400));
            Assert.Equal(300, talk.Turns[4].Text.Length);

            Assert.True(rig.Click("Any news?"), rig.Screen);
            Assert.Equal("Any news around town?", talk.Turns[6].Text);
            Assert.StartsWith("Well, I know this much: ", talk.Turns[7].Text);

            // The gift: 10 wen leave the purse and the NPC remembers it; with the purse empty the
            // button is shown but cannot be pressed.
            var mind = rig.Gm.Social.MindOf(npc.Id);
            float before = mind.Affinity;
            Assert.True(rig.Click("Give 10 wen"), rig.Screen);
            Assert.Equal(0, rig.Gm.Wallet.Coins);
            Assert.Contains(mind.Memories, m => m.Kind == "gift");
            Assert.True(mind.Affinity > before);
            Assert.Contains("(The player gives you 10 wen as a gift.)", rig.Screen);
            Assert.Contains("[Give 10 wen]*", rig.Screen);
            // Goods show a button only when the stores hold some; a second gift the same day is
            // worth less than a third of the first.
            Assert.DoesNotContain("[Give tea]", rig.Screen);
            rig.Gm.Estate.Goods.Add(Good.Tea, 1);
            rig.Frames(1);
            Assert.True(rig.Click("Give tea"), rig.Screen);
            Assert.Equal(0, rig.Gm.Estate.Goods.Tea);
            var tea = mind.Memories.Last(m => m.Kind == "gift");
            Assert.Equal("gave me a bundle of fine tea as a gift", tea.Text);
            Assert.Equal((10f + 4f * rig.Gm.Social.PersonaOf(npc).Pride) * 0.3f, tea.Weight, 3);

            Assert.True(rig.Click("Leave (Esc)"), rig.Screen);
            Assert.False(talk.Active || rig.Gm.MenuOpen);
            Assert.DoesNotContain("[Leave (Esc)]", rig.Screen);
            Assert.Contains(mind.Memories, m => m.Kind == "talk" && m.Text.Contains("Good day to you."));
        }

        /// <summary>Rudeness is scolded, real dislike sends the player away for the day, hatred ends the talk.</summary>
        [Fact]
        public void Talk_RudenessScoldsThenSendsAwayForTheDay()
        {
            using var rig = new Rig();
            rig.SetHour(10);
            var body = Body(rig, r => r.Role == NpcRole.Townsfolk);
            var npc = body.Record;
            var talk = rig.Gm.Talk;
            var mind = rig.Gm.Social.MindOf(npc.Id);

            Open(rig, body);
            rig.Say("Out of my way, you fool.");
            Assert.Equal("Watch your tongue with me.", talk.Turns.Last().Text);
            Assert.False(talk.Ended);
            Assert.True(mind.Affinity < 0f);
            Assert.Contains(mind.Memories, m => m.Kind == "insult");

            mind.Affinity = -25f;
            rig.Say("Shut up, you stupid dog.");
            Assert.True(talk.Ended, rig.Screen);
            Assert.Contains(npc.Name + " won't speak to you again today.", rig.Screen);
            Assert.Contains(npc.Name + " has finished talking.", rig.Screen);
            rig.Key(Key.Escape);
            Assert.False(talk.Active);

            // The same day they turn away; the next day they talk again.
            Assert.True(Use(rig, body, () => rig.Screen.Contains("turns away from you")), rig.Screen);
            Assert.False(talk.Active);
            rig.Gm.Clock.Advance(24 * 60);
            rig.SetHour(10);
            Open(rig, Body(rig, r => r.Id == npc.Id));

            // Someone who hates the player says so and ends the talk, once the player has spoken.
            mind.Affinity = -60f;
            rig.Say("Good day.");
            Assert.Equal("I've nothing to say to you.", talk.Turns.Last().Text);
            Assert.True(talk.Ended);
            // Ending a talk is not sending away: they may be spoken to again.
            Assert.True(talk.CanTalkTo(npc, out _));
        }

        /// <summary>Memories, the People page of the ledger, reputation and gossip between days.</summary>
        [Fact]
        public void Relationships_PeoplePageReputationAndGossip()
        {
            using var rig = new Rig();
            rig.SetHour(10);
            OpenPeople(rig);
            Assert.Contains("Nobody in town knows you yet. Talk to people", rig.Screen);
            rig.Key(Key.Tab);

            var body = Body(rig, r => r.Role == NpcRole.Townsfolk);
            var npc = body.Record;
            Open(rig, body);
            rig.Say("What a fine day for a walk.");
            rig.Click("Leave (Esc)");

            OpenPeople(rig);
            Assert.Contains($"{npc.Name} ({npc.Title}): neutral", rig.Screen);
            Assert.Contains("Latest: they remember you talked with me; they said \"What a fine day for a walk.\".", rig.Screen);
            // Two when a passer-by stepped into the crosshair first and was met on the way.
            Assert.Matches(@"Reputation: Nobody knows you yet \([12] people know of you\)\.", rig.Screen);
            rig.Key(Key.Tab);

            // Juicy deeds travel: three insults to a gossip spread to kin and friends within the week.
            var web = rig.Gm.Social;
            var teller = rig.Gm.Npcs.All.OrderByDescending(r => web.KinOf(r.Id).Count + web.FriendsOf(r.Id).Count).First();
            web.PersonaOf(teller).Gossip = 1f;
            int day = rig.Gm.Clock.DayIndex;
            foreach (var word in new[] { "fool", "dog", "liar" })
                web.Remember(teller.Id, day, "insult", $"called me a {word}", -4f, juicy: true);
            rig.Gm.Clock.Advance(7 * 24 * 60);
            var heard = web.State.Minds.Where(m => m.NpcId != teller.Id
                && m.Memories.Any(x => x.Kind == "heard" && x.Origin == teller.Id)).ToList();
            Assert.NotEmpty(heard);
            Assert.StartsWith("heard from ", heard[0].Memories.First(x => x.Origin == teller.Id).Text);

            // With three or more who know the player, reputation gets a label.
            OpenPeople(rig);
            Assert.DoesNotContain("Nobody knows you yet", rig.Screen);
            Assert.Matches(@"Reputation: (Despised|Poorly thought of|Unremarkable|Well liked|Respected) \(\d+ people know of you\)\.", rig.Screen);
        }

        /// <summary>"Offer work" hires with no broker fee, then the job picker opens when the talk closes.</summary>
        [Fact]
        public void HireByTalk_OfferWorkThenGiveOrders()
        {
            using var rig = new Rig();
            rig.SetHour(10);
            var body = Body(rig, r => r.Role == NpcRole.Townsfolk && HiringBoard.LooksForWork(r));
            var npc = body.Record;
            int wage = HiringBoard.MakeOffer(npc, rig.Gm.WorldSeed).Wage;
            rig.Gm.Wallet.Coins = wage * 3;

            Open(rig, body);
            Assert.True(rig.Click($"Offer work ({wage} wen/day)"), rig.Screen);
            var wk = rig.Gm.Estate.WorkerFor(npc.Id);
            Assert.NotNull(wk);
            Assert.Equal(wage * 3, rig.Gm.Wallet.Coins);
            Assert.Contains(npc.Name + " now works for you at " + wage + " wen a day.", rig.Screen);
            Assert.Equal(npc.Id, rig.Gm.PendingJobPick);

            // Give orders ends the talk and the job picker for this worker takes its place.
            Assert.True(rig.Click("Give orders"), rig.Screen);
            Assert.False(rig.Gm.Talk.Active);
            Assert.Contains("Work for " + npc.Name, rig.Screen);
            Assert.Equal(-1, rig.Gm.PendingJobPick);
        }

        /// <summary>No hire with a purse short of three days' wage, with dislike, or with eight workers already.</summary>
        [Fact]
        public void HireByTalk_RefusedWhenPoorDislikedOrFull()
        {
            using var rig = new Rig();
            rig.SetHour(10);
            var body = Body(rig, r => r.Role == NpcRole.Townsfolk && HiringBoard.LooksForWork(r));
            var npc = body.Record;
            var talk = rig.Gm.Talk;
            var estate = rig.Gm.Estate;
            int wage = HiringBoard.MakeOffer(npc, rig.Gm.WorldSeed).Wage;

            // One wen short of three days' wages.
            rig.Gm.Wallet.Coins = wage * 3 - 1;
            Open(rig, body);
            Assert.True(rig.Click($"Offer work ({wage} wen/day)"), rig.Screen);
            Assert.Equal("Work for you? I don't think so.", talk.Turns.Last().Text);
            Assert.Null(estate.WorkerFor(npc.Id));
            rig.Click("Leave (Esc)");

            // Money enough, but they dislike the player.
            rig.Gm.Wallet.Earn(1000);
            rig.Gm.Social.MindOf(npc.Id).Affinity = -6f;
            Open(rig, body);
            rig.Say("Will you work for me?");
            Assert.Equal("Work for you? I don't think so.", talk.Turns.Last().Text);
            Assert.Null(estate.WorkerFor(npc.Id));
            rig.Click("Leave (Esc)");

            // Liked, but eight hands already: no offer is made at all.
            rig.Gm.Social.MindOf(npc.Id).Affinity = 0f;
            foreach (var r in rig.Gm.Npcs.All.Where(r => r.Id != npc.Id && HiringBoard.LooksForWork(r)).Take(8))
                estate.HireDirect(HiringBoard.MakeOffer(r, rig.Gm.WorldSeed), rig.Gm.Clock.DayIndex);
            Assert.Equal(8, estate.Workers.Count);
            Open(rig, body);
            Assert.DoesNotContain("Offer work", rig.Screen);
            rig.Say("Will you work for me?");
            Assert.Null(estate.WorkerFor(npc.Id));
        }

        /// <summary>Forty-odd townsfolk keep their hours, and bodies appear near the player and go when he leaves.</summary>
        [Fact]
        public void NpcDailyLife_SchedulesAndBodiesNearThePlayer()
        {
            using var rig = new Rig();
            var npcs = rig.Gm.Npcs.All;
            Assert.True(npcs.Count >= 40);
            var porter = npcs.First(r => r.Role == NpcRole.Porter && !r.Away(rig.Gm.Clock.DayIndex));
            var inn = npcs.First(r => r.Role == NpcRole.Innkeeper);

            Hour(rig, 10);
            Assert.Equal("docks", porter.CurrentLocation);
            Assert.Equal("inn", inn.CurrentLocation);
            Hour(rig, 23);
            Assert.Equal(porter.HomeLocation, porter.CurrentLocation);
            Assert.Equal("inn", inn.CurrentLocation);

            Hour(rig, 10);
            var docks = rig.Gm.Locations.Get("docks");
            rig.Gm.Controller.Teleport(docks.Center, 0f);
            Assert.True(rig.Until(() => rig.Gm.Bubble.BodyOf(porter.Id) != null, 60));
            Assert.Equal(SimTier.Near, porter.Tier);
            // Far off, across town, the body is taken away again.
            var far = rig.Gm.Locations.All.OrderByDescending(l => (l.Center - docks.Center).sqrMagnitude).First();
            rig.Gm.Controller.Teleport(far.Center, 0f);
            Assert.True(rig.Until(() => rig.Gm.Bubble.BodyOf(porter.Id) == null, 60));
            Assert.NotEqual(SimTier.Near, porter.Tier);
        }

        /// <summary>Talk through the model (the Ollama stand-in): the lines are the model's and an offered accept_job hires.</summary>
        [Fact]
        public void TalkThroughModel_ModelLinesAndAcceptJobHires()
        {
            using var server = new Ollama.StandIn.OllamaServer(0);
            server.Start();
            using var rig = new Rig();
            try
            {
                Online(rig, server.Url);
                rig.SetHour(10);
                var body = Body(rig, r => r.Role == NpcRole.Townsfolk && HiringBoard.LooksForWork(r));
                var npc = body.Record;
                var talk = rig.Gm.Talk;
                int wage = HiringBoard.MakeOffer(npc, rig.Gm.WorldSeed).Wage;
                rig.Gm.Wallet.Earn(wage * 3);

                Open(rig, body);
                Wait(rig);
                Assert.Contains("voiced by " + Talk.Model, rig.Screen);
                Assert.True(talk.Turns[1].FromModel && talk.Turns[1].RawJson != null, rig.Screen);

                Assert.True(rig.Click($"Offer work ({wage} wen/day)"), rig.Screen);
                Wait(rig);
                Assert.True(talk.Turns.Last().FromModel, rig.Screen);
                Assert.NotNull(rig.Gm.Estate.WorkerFor(npc.Id));
                Assert.Equal(npc.Id, rig.Gm.PendingJobPick);
            }
            finally { Offline(); }
        }

        /// <summary>Talk through the model: an action the turn did not offer is dropped, so a model cannot hire.</summary>
        [Fact]
        public void TalkThroughModel_ActionNotOfferedIsRefused()
        {
            // A reply that always takes a job, whatever the request offered.
            const string content = "{\"say\":\"Gladly, I start at dawn.\",\"action\":\"accept_job\",\"feeling\":\"pleased\"}";
            using var listener = new HttpListener();
            int port = FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serve = new Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        var ctx = listener.GetContext();
                        bool chat = ctx.Request.Url.AbsolutePath == "/api/chat";
                        string json = chat ? "{\"message\":{\"role\":\"assistant\",\"content\":" + Json.Str(content) + "},\"done\":true}" : "{\"done\":true}";
                        byte[] bytes = Encoding.UTF8.GetBytes(json);
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true };
            serve.Start();

            using var rig = new Rig();
            try
            {
                Online(rig, $"http://127.0.0.1:{port}");
                rig.SetHour(10);
                var body = Body(rig, r => r.Role == NpcRole.Townsfolk && HiringBoard.LooksForWork(r));
                var talk = rig.Gm.Talk;
                // Too poor to pay three days' wages: refuse_job is offered, accept_job is not.
                rig.Gm.Wallet.Coins = 0;
                Open(rig, body);
                Wait(rig);
                Assert.False(talk.Context.Allows(Acts.AcceptJob));
                Assert.Equal(Acts.None, ReplyParser.Parse(content, talk.Context).Action);

                rig.Say("Will you work for me?");
                Wait(rig);
                Assert.Equal("Gladly, I start at dawn.", talk.Turns.Last().Text);
                Assert.True(talk.Turns.Last().FromModel);
                Assert.Null(rig.Gm.Estate.WorkerFor(body.Record.Id));
                Assert.Empty(rig.Gm.Estate.Workers);
                Assert.Equal(-1, rig.Gm.PendingJobPick);
            }
            finally
            {
                Offline();
                listener.Stop();
            }
        }

        /// <summary>With no server answering, the talk still goes on, in rule replies.</summary>
        [Fact]
        public void TalkThroughModel_FallsBackToRuleRepliesWhenNoServer()
        {
            using var rig = new Rig();
            try
            {
                Talk.Url = $"http://127.0.0.1:{FreePort()}";
                Talk.ForceOffline = false;
                rig.SetHour(10);
                var body = Body(rig, r => r.Role == NpcRole.Townsfolk);
                var talk = rig.Gm.Talk;
                Open(rig, body);
                Wait(rig);
                Assert.Equal(2, talk.Turns.Count);
                Assert.False(talk.Turns[1].FromModel);
                Assert.True(rig.Click("Any news?"), rig.Screen);
                Wait(rig);
                Assert.False(talk.Turns.Last().FromModel);
                Assert.StartsWith("Well, I know this much: ", talk.Turns.Last().Text);
            }
            finally { Offline(); }
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>Lets the clock run on to the hour, as sleep and tasks do, so the town keeps its hours.</summary>
        private static void Hour(Rig rig, int hour)
        {
            rig.Gm.Clock.Advance(rig.Gm.Clock.MinutesUntil(hour));
            rig.Frames(1);
        }

        /// <summary>Stands the player at where the chosen NPC is now, until the bubble gives them a body.</summary>
        private static NPCBody Body(Rig rig, Func<NPCRecord, bool> pick)
        {
            int day = rig.Gm.Clock.DayIndex;
            var npc = rig.Gm.Npcs.All.First(r => pick(r) && !r.Away(day) && r.CurrentLocation != null
                                              && rig.Gm.Estate.WorkerFor(r.Id) == null);
            rig.Gm.Controller.Teleport(rig.Gm.Locations.Get(npc.CurrentLocation).Center, 0f);
            // A body still at their last place would have to walk over; the bubble gives a fresh one here.
            rig.Gm.Bubble.Remove(npc.Id);
            Assert.True(rig.Until(() => rig.Gm.Bubble.BodyOf(npc.Id) != null, 60), "no body for " + npc.Name);
            var body = rig.Gm.Bubble.BodyOf(npc.Id);
            // They stop for the player, so the crosshair stays on them while he speaks.
            body.GetComponent<NavMeshAgent>().isStopped = true;
            return body;
        }

        /// <summary>E on a body until done() holds: in a crowd a passer-by may step into the crosshair.</summary>
        private static bool Use(Rig rig, NPCBody body, Func<bool> done)
        {
            for (int i = 0; i < 4 && !done(); i++)
            {
                if (rig.Gm.Talk.Active) rig.Key(Key.Escape);
                rig.Use(body);
            }
            return done();
        }

        private static void Open(Rig rig, NPCBody body) =>
            Assert.True(Use(rig, body, () => rig.Gm.Talk.Npc == body.Record), "no talk with " + body.Record.Name + "\n" + rig.Screen);

        private static void OpenPeople(Rig rig)
        {
            rig.Key(Key.Tab);
            if (!rig.Click("People")) Assert.Contains("[People]*", rig.Screen);
        }

        /// <summary>Points Talk at a server and wakes the model, as GameManager does, with real time passing.</summary>
        private static void Online(Rig rig, string url)
        {
            Talk.Url = url;
            Talk.ForceOffline = false;
            rig.Gm.Talk.WarmUp();
            Assert.True(Real(rig, () => Talk.Llm == LlmState.Ready), "model not ready: " + Talk.Llm);
        }

        /// <summary>Waits out a reply coming over HTTP.</summary>
        private static void Wait(Rig rig)
        {
            Assert.True(Real(rig, () => !rig.Gm.Talk.Waiting), "no reply");
            rig.Frames(2);
        }

        private static bool Real(Rig rig, Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                Thread.Sleep(10);
                rig.Frames(1);
            }
            return done();
        }

        private static void Offline()
        {
            Talk.Url = "http://127.0.0.1:11434";
            Talk.ForceOffline = true;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
