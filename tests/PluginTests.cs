/*
 * Runs the plug-in end to end inside a TestGame host. Each test starts a session in a fresh
 * folder, acts as the local player through Use and key presses or as other clients through Remote
 * packets, and advances time with Run. It then reads the captured console, the config and world
 * XML files, link state, occupancy and status effects. Display texts are compared through
 * Plugin.Messages, so the checks follow the chosen language. Reply Message values such as linked
 * are protocol codes and are compared literally.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WhySleepAlone.StatusEffects;
using Xunit;

namespace WhySleepAlone.Tests
{
    // Each test plays the plug-in as it joins the stand-in game.
    public class PluginTests
    {
        /// <summary>
        /// Status effects are looked up by the stable hash of the reward effect's name.
        /// </summary>
        static readonly int Satisfied = RewardService.EffectName.GetStableHashCode();

        /// <summary>
        /// Reads a language file embedded in the plug-in assembly and returns the text after the
        /// first '=' of each line whose key starts with prefix. The trailing \r is trimmed because
        /// lines are split on \n only.
        /// </summary>
        static string[] Texts(string language, string prefix)
        {
            using (var s = typeof(Plugin).Assembly.GetManifestResourceStream("WhySleepAlone.Text.Resources." + language + ".txt"))
                return new StreamReader(s).ReadToEnd().Split('\n').Where(l => l.StartsWith(prefix)).Select(l => l.Substring(l.IndexOf('=') + 1).TrimEnd('\r')).ToArray();
        }

        /// <summary>
        /// Takes the last [Center] message and removes the 9 characters of "[Center] ".
        /// </summary>
        static string Center(TestGame game) => game.Said.Split('\n').Last(l => l.StartsWith("[Center]")).Substring(9).TrimEnd('\r');

        [Fact]
        public void PluginStartBindsAndWritesConfigPatchesTheGameAndLogsItsStart()
        {
            using (var game = new TestGame())
            {
                var config = File.ReadAllText(game.ConfigFile);
                // On first start the plug-in writes its config with defaults, here E as the join
                // key and -0.45 for slot A.
                Assert.Contains("JoinBedKey = E", config);
                Assert.Contains("SleepA_X = -0.45", config);
                Assert.Contains("[Info   :Why Sleep Alone?] Why Sleep Alone 1.0.3", game.Said);
                var bed = game.ClaimedBed(open: false);
                // A freshly claimed bed that is still closed already offers the invite action on
                // hover.
                Assert.Contains(game.Plugin.Messages.Get("invite"), bed.GetHoverText());
            }
        }

        [Fact]
        public void AdditionalDoubleBedsAreDetectedAfterReloadAndMissingOnesWarned()
        {
            using (var game = new TestGame())
            {
                // At first the plain bed prefab is not shareable, so claiming it offers no invite.
                var bed = game.Build("bed");
                game.Use();
                Assert.DoesNotContain(game.Plugin.Messages.Get("invite"), bed.GetHoverText());
                // Appending the section and reloading is enough; the half second of frames lets
                // the plug-in pick up the change.
                File.AppendAllText(game.ConfigFile, "\n[Compatibility]\nAdditionalDoubleBeds = bed, GhostBed\n");
                game.Plugin.Config.Reload();
                game.Run(0.5f);
                Assert.Contains(game.Plugin.Messages.Get("invite"), bed.GetHoverText());
                // A name that matches no prefab is reported, and the rest of the list still
                // applies.
                Assert.Contains("Configured custom bed 'GhostBed' is missing", game.Said);
            }
        }

        [Fact]
        public void OwnerOpensAndClosesTheBedAndTheLinkIsSaved()
        {
            using (var game = new TestGame())
            {
                var bed = game.ClaimedBed(open: true);
                Assert.Equal(game.Plugin.Messages.Get("open"), Center(game));
                // The registry is a single world_*.xml file in the plug-in's config folder,
                // rewritten on each toggle.
                var file = Directory.GetFiles(Path.Combine(game.Dir, "BepInEx", "config", "WhySleepAlone"), "world_*.xml").Single();
                Assert.Contains("<Open>true</Open>", File.ReadAllText(file));
                game.Use(alt: true);
                Assert.Equal(game.Plugin.Messages.Get("closed"), Center(game));
                Assert.Contains("<Open>false</Open>", File.ReadAllText(file));
            }
        }

        [Fact]
        public void PartnerLinksWithACustomJoinKeyWhileClosedAndFullBedsRefuse()
        {
            using (var game = new TestGame("[Controls]\nJoinBedKey = J\n"))
            {
                var owner = game.Join(501, "Bjorn");
                var bed = game.Build();
                owner.Claim(bed);
                // J on a closed bed only reports closed.
                game.Press(KeyCode.J);
                Assert.Equal(game.Plugin.Messages.Get("closed"), Center(game));
                Assert.Equal("open", owner.Request("invite", bed).Message);
                Assert.Equal("linked", game.Join(502, "Sigrid").Request("join", bed).Message);
                // With another player linked, J reports full.
                game.Press(KeyCode.J);
                Assert.Equal(game.Plugin.Messages.Get("full"), Center(game));
                // The owner's invite on a linked bed unlinks the partner; the next invite reopens
                // the bed.
                Assert.Equal("unlinked", owner.Request("invite", bed).Message);
                owner.Request("invite", bed);
                // With the join key moved to J, Use leaves B at 0, and J then sets it to the local
                // player's id.
                game.Use();
                Assert.Equal(0, game.LinkOf(bed).B);
                game.Press(KeyCode.J);
                Assert.Equal(game.MyId, game.LinkOf(bed).B);
            }
        }

        [Fact]
        public void PartnerLeavesWithAltAndByChoosingAnotherBed()
        {
            using (var game = new TestGame())
            {
                var bed = game.JoinedBed(out var owner);
                Assert.Equal(game.MyId, game.LinkOf(bed).B);
                game.Use(alt: true);
                Assert.Equal(game.Plugin.Messages.Get("unlinked"), Center(game));
                Assert.Equal(0, game.LinkOf(bed).B);
                owner.Request("invite", bed);
                // Hover is pointed back at the shared bed before Use rejoins it.
                game.Me.SetHoverObject(bed.gameObject);
                game.Use();
                Assert.Equal(game.MyId, game.LinkOf(bed).B);
                // Build moves the hover to the new bed, and using it leaves the old link, so B
                // returns to 0.
                game.Build("bed");
                game.Use();
                Assert.Equal(0, game.LinkOf(bed).B);
            }
        }

        [Fact]
        public void PartnerSelectsTheSharedSpawnAndRespawnsAtSlotBAfterItIsRestored()
        {
            using (var game = new TestGame())
            {
                var bed = game.JoinedBed(out var owner);
                // Joining does not make the shared bed the spawn point; the later Use selects it.
                Assert.False(bed.IsCurrent());
                game.Use();
                Assert.Equal(game.Plugin.Messages.Get("selected"), Center(game));
                Assert.True(bed.IsCurrent());
                // The profile's custom spawn is cleared before death, so the respawn depends on
                // the plug-in restoring it.
                Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
                game.Me.OnDeath();
                Game.instance.RequestRespawn(0);
                game.Run(0.5f);
                // The player is expected at the bed's spawn point shifted by (0.65, 0.3, 0), with
                // the bed current again.
                Assert.True(Vector3.Distance(bed.GetSpawnPoint() + new Vector3(0.65f, 0.3f, 0), game.Me.transform.position) < 0.01f);
                Assert.True(bed.IsCurrent());
            }
        }

        [Fact]
        public void SleepingTogetherInTheirSlotsGivesSatisfiedWithTheServersDurationAndMultipliers()
        {
            using (var game = new TestGame("[Status Effect]\nDurationSeconds = 1200\nHealthRegenMultiplier = 1.5\n"))
            {
                var bed = game.SharedBed(out var partner);
                EnvMan.instance.SetNight();
                game.Use();
                // The local player is placed at the spawn point shifted -0.45 on x, the default
                // SleepA_X.
                Assert.True(Vector3.Distance(bed.GetSpawnPoint() + new Vector3(-0.45f, 0, 0), game.Me.transform.position) < 0.01f);
                game.Run(5);
                Assert.Equal("sleep", partner.Request("sleep", bed).Message);
                partner.Character.Set(ZDOVars.s_inBed, true);
                game.Run(6);
                var effect = (SE_Stats)game.Me.GetSEMan().GetStatusEffect(Satisfied);
                // Frames have already passed when this is read, so a range just under the
                // configured 1200 is checked, and the same holds for the partner's reward packet.
                Assert.InRange(effect.GetRemainingTime(), 1190, 1200);
                Assert.Equal(1.5f, effect.m_healthRegenMultiplier);
                // The partner gets the reward as a packet carrying the server's multiplier and the
                // remaining time.
                var reward = partner.Received.Single(x => x.Kind == "reward");
                Assert.Equal(1.5f, reward.Health);
                Assert.InRange(reward.Remaining, 1190, 1200);
                // A seat that lapsed while its pulses were held up comes back with the next pulse from the bed.
                partner.LieDown(bed);
                game.Run(4.5f);
                partner.Request("pulse", bed);
                Assert.Equal(1, game.Plugin.Network.Occupancy(game.LinkOf(bed).Key));
            }
        }

        [Fact]
        public void RewardIsDeliveredAgainOnReconnectAndCancelledByDeath()
        {
            using (var game = new TestGame())
            {
                var bed = game.SharedBed(out var partner);
                game.SleepTogether(bed, partner);
                // Rejoining under the same player id brings the reward back with the action
                // restore.
                ZNet.instance.Disconnect(partner.Peer);
                var again = game.Join(502, "Bjorn");
                Assert.Equal("restore", again.Received.Single(x => x.Kind == "reward").Action);
                // Marking the character dead and letting frames pass cancels the reward, so the
                // next rejoin gets no reward packet.
                again.Character.Set(ZDOVars.s_dead, true);
                game.Run(0.5f);
                ZNet.instance.Disconnect(again.Peer);
                Assert.DoesNotContain(game.Join(502, "Bjorn").Received, x => x.Kind == "reward");
            }
        }

        [Fact]
        public void SharedDreamComesFromTheTonesSpanishTexts()
        {
            using (var game = new TestGame("[Text]\nSharedSleepTone = Romantic\n", language: "Spanish"))
            {
                var bed = game.SharedBed(out var partner);
                // A fixed seed makes the dream choice repeatable.
                Random.InitState(3);
                game.SleepTogether(bed, partner);
                // "[Dream] " is 8 characters long, and exactly one dream line is expected.
                var dream = game.Said.Split('\n').Single(l => l.StartsWith("[Dream]")).Substring(8).TrimEnd('\r');
                Assert.Contains(dream, Texts("es", "sleep.Romantic."));
            }
        }

        [Fact]
        public void WakingShowsTheToneWakeLineHeartsAndTheStatusIcon()
        {
            using (var game = new TestGame("[Text]\nSharedSleepTone = Bawdy\n"))
            {
                var bed = game.SharedBed(out var partner);
                game.SleepTogether(bed, partner);
                // "[TopLeft] " is 10 characters long; with the Bawdy tone and no intensity given,
                // the wake line comes from the Bawdy Mild list.
                var wake = game.Said.Split('\n').Single(l => l.StartsWith("[TopLeft]")).Substring(10).TrimEnd('\r');
                Assert.Contains(wake, Texts("en", "wake.Bawdy Mild."));
                // The hearts show up as three love effects.
                Assert.Equal(3, game.Said.Split('\n').Count(l => l.StartsWith("[Effect] vfx_boar_love")));
                Assert.Equal("MeadTrollPheromones", game.Me.GetSEMan().GetStatusEffect(Satisfied).m_icon.name);
            }
        }

        [Fact]
        public void CustomTextFileIsCreatedAndUsedInCustomToneAfterReload()
        {
            using (var game = new TestGame())
            {
                var path = Path.Combine(game.Dir, "BepInEx", "config", "WhySleepAlone_CustomText.txt");
                // The plug-in creates the custom text file on start with a [Dreams] section.
                Assert.Contains("[Dreams]", File.ReadAllText(path));
                File.WriteAllText(path, "[Dreams]\nYou dream of the mead hall we built.\n");
                // The tone is switched by text replacement, so this only works if the written
                // config contains SharedSleepTone = Neutral exactly.
                File.WriteAllText(game.ConfigFile, File.ReadAllText(game.ConfigFile).Replace("SharedSleepTone = Neutral", "SharedSleepTone = Custom"));
                game.Plugin.Config.Reload();
                // Session 7 is prepared and consumed directly through Messages, after the reload
                // has picked up the new file.
                game.Plugin.Messages.PrepareDream(7);
                Assert.True(game.Plugin.Messages.TryConsumeDream(7, out var dream));
                Assert.Equal("You dream of the mead hall we built.", dream);
            }
        }

        [Fact]
        public void HoverShowsLabelsThePairsNamesAndTheOneOccupantLine()
        {
            using (var game = new TestGame())
            {
                var bed = game.ClaimedBed(open: true);
                var m = game.Plugin.Messages;
                // Hover labels are prefixed with the key token in brackets.
                Assert.Contains("[$KEY_AltPlace] " + m.Get("closeinvite"), bed.GetHoverText());
                var partner = game.Join(502, "Bjorn");
                partner.Request("join", bed);
                partner.LieDown(bed);
                var hover = bed.GetHoverText();
                Assert.Contains("[$KEY_AltPlace] " + m.Get("unlinkpair"), hover);
                Assert.Contains("[$KEY_Use] " + m.Get("sleepaction"), hover);
                // Once the partner lies down, the hover joins both names with & and adds the
                // one-occupant line.
                Assert.Contains("Astrid & Bjorn", hover);
                Assert.Contains(m.OneOccupant(), hover);
            }
        }

        [Fact]
        public void ClientGetsStateWithServerSettingsRateLimitAndReplayedReplies()
        {
            using (var game = new TestGame("[Status Effect]\nDurationSeconds = 1200\n"))
            {
                var bed = game.ClaimedBed(open: true);
                var client = game.Join(502, "Bjorn");
                var state = client.Received.Single(x => x.Kind == "state");
                // The hello is answered with a state packet holding the host's settings and links,
                // so the 1200 set on the host reaches the client.
                Assert.Equal(1200, state.Settings.Duration);
                Assert.Equal(game.MyId, state.State.Links.Single().A);
                // Select on a bed the client has no part in is invalid; run 0 reads the reply with
                // no time passed.
                Assert.Equal("invalid", client.Request("select", bed, 9, run: 0).Message);
                // The join sent right after request 9 is answered waiting; 0.2 s later, a new id
                // links.
                Assert.Equal("waiting", client.Request("join", bed, 10).Message);
                Assert.Equal("linked", client.Request("join", bed, 11).Message);
                Assert.Equal("unlinked", client.Request("unlink", bed, 12).Message);
                // Resending id 12 gets the stored reply replayed, and it still counts as a reply,
                // making five in all.
                Assert.Equal("unlinked", client.Request("unlink", bed, 12).Message);
                Assert.Equal(5, client.Received.Count(x => x.Kind == "reply"));
            }
        }

        [Fact]
        public void RegistryIsRestoredToTheSameBedAfterARestartAndABrokenFileDisablesSharing()
        {
            // One folder is shared by three sessions, so each later session starts from what the
            // earlier one saved.
            var dir = Path.Combine(Path.GetTempPath(), "wsa-" + System.Guid.NewGuid().ToString("N"));
            using (var game = new TestGame(dir: dir)) game.ClaimedBed(open: true);
            using (var game = new TestGame(dir: dir))
            {
                // The restored link is found on the same bed object and is still open.
                var bed = Object.FindObjectsOfType<Bed>().Single();
                Assert.Contains("Restored persistent bed", game.Said);
                Assert.True(game.LinkOf(bed).Open);
            }
            var file = Directory.GetFiles(Path.Combine(dir, "BepInEx", "config", "WhySleepAlone"), "world_*.xml").Single();
            // Truncated XML makes loading fail.
            File.WriteAllText(file, "<WorldData><Schema>");
            using (var game = new TestGame(dir: dir))
            {
                Assert.Contains("Cannot load shared-bed registry", game.Said);
                game.Me.SetHoverObject(Object.FindObjectsOfType<Bed>().Single().gameObject);
                // With the registry unreadable, alt-use answers with the server message, and the
                // broken file is left as it was rather than overwritten.
                game.Use(alt: true);
                Assert.Equal(game.Plugin.Messages.Get("server"), Center(game));
                Assert.Equal("<WorldData><Schema>", File.ReadAllText(file));
            }
        }

        [Fact]
        public void DestroyedOrReownedBedDropsItsLinkAndDisconnectReleasesTheSeat()
        {
            using (var game = new TestGame())
            {
                // Destroying the bed through ZNetScene drops its link from the snapshot.
                ZNetScene.instance.Destroy(game.ClaimedBed(open: true).gameObject);
                Assert.Empty(game.Plugin.Network.Snapshot.Links);
                var bed = game.SharedBed(out var partner);
                partner.LieDown(bed);
                var key = game.LinkOf(bed).Key;
                // A partner lying down holds one seat, and the disconnect frees it.
                Assert.Equal(1, game.Plugin.Network.Occupancy(key));
                ZNet.instance.Disconnect(partner.Peer);
                Assert.Equal(0, game.Plugin.Network.Occupancy(key));
                var other = game.Join(503, "Sigrid");
                // Once another player claims the bed and invites, no link owned by the local
                // player remains.
                other.Claim(bed);
                other.Request("invite", bed);
                Assert.DoesNotContain(game.Plugin.Network.Snapshot.Links, l => l.A == game.MyId);
            }
        }
    }
}
