/*
 * Checks the model and network rules by calling them directly, with no host session running. Most
 * tests drive an Authority built over a fresh WorldData through invites, joins, leaves,
 * reservations and night rewards, then read back its reply codes, Links and Occupants. The
 * remaining tests call the smaller helpers for bed identity, custom text, dream choice, request
 * replay, retry timing and persistence, either as pure functions or as small state holders. Each
 * test builds its own objects, and only the file tests write to disk, under the system temp
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using WhySleepAlone.Model;
using WhySleepAlone.Network;
using Xunit;

namespace WhySleepAlone.Tests
{
    // The model's rules, without the game.
    public class ModelTests
    {
        /// <summary>
        /// Returns an authority holding one linked bed: user 1's bed 2, opened by player 10 and
        /// then joined by player 20 through the key "1:2", which is built from user and id. The
        /// Link handed out is the record the authority itself keeps, so later tests change it, as
        /// with Revision, and see the authority react.
        /// </summary>
        static Authority Linked(out Link link)
        {
            var a = new Authority(new WorldData());
            a.Invite(1, 2, 10);
            a.Join("1:2", 20);
            link = a.Find("1:2");
            return a;
        }

        [Fact]
        public void InviteTogglesAndRefusesOthersOccupiedBedsAndMovesTheOwner()
        {
            var a = new Authority(new WorldData());
            // A zero player is answered invalid.
            Assert.Equal("invalid", a.Invite(1, 2, 0));
            // The same player repeating the invite flips the bed open and then closed.
            Assert.Equal("open", a.Invite(1, 2, 10));
            Assert.Equal("closed", a.Invite(1, 2, 10));
            // Player 11 inviting on player 10's bed gets stale, and the bed stays closed until 10
            // invites again.
            Assert.Equal("stale", a.Invite(1, 2, 11));
            a.Invite(1, 2, 10);
            a.Join("1:2", 20);
            // With player 20 joined, the owner's invite answers occupied instead of toggling the
            // bed.
            Assert.Equal("occupied", a.Invite(1, 2, 10));
            // Inviting from bed 3 moves the owner there, and the link at 1:2 is removed rather
            // than kept beside the new one.
            Assert.Equal("open", a.Invite(1, 3, 10));
            Assert.Null(a.Find("1:2"));
        }

        [Fact]
        public void JoinAcceptsOnlyAnOpenBedOfAnotherAndLeavesThePreviousLink()
        {
            var a = new Authority(new WorldData());
            Assert.Equal("invalid", a.Join("1:2", 20));
            a.Invite(1, 2, 10);
            // The owner cannot join their own bed.
            Assert.Equal("invalid", a.Join("1:2", 10));
            a.Invite(1, 2, 10);
            // The second invite closed the bed, so this join is refused; the third invite reopens
            // it.
            Assert.Equal("closed", a.Join("1:2", 20));
            a.Invite(1, 2, 10);
            Assert.Equal("linked", a.Join("1:2", 20));
            // Repeating the join by the same player answers linked again instead of failing.
            Assert.Equal("linked", a.Join("1:2", 20));
            Assert.Equal("full", a.Join("1:2", 30));
            // When player 20 joins player 30's bed at 1:3, the old link stays in place but its B
            // reads 0.
            a.Invite(1, 3, 30);
            Assert.Equal("linked", a.Join("1:3", 20));
            Assert.Equal(0, a.Find("1:2").B);
        }

        [Fact]
        public void PartnerLeavingKeepsTheLinkAndOwnerLeavingRemovesIt()
        {
            var a = Linked(out var link);
            // The partner leaving zeroes B and leaves the link closed rather than reopening it.
            a.Leave(20);
            Assert.Equal(0, link.B);
            Assert.False(link.Open);
            a.Leave(10);
            Assert.Empty(a.Data.Links);
        }

        [Fact]
        public void ReservationsHoldTwoMembersOfTheBedAndExpire()
        {
            var a = Linked(out _);
            a.Invite(1, 3, 30);
            // Player 30 owns only 1:3, so reserving on 1:2 fails.
            Assert.False(a.Reserve("1:2", 30, 0));
            // Both members of 1:2 succeed: the owner with 0 and then 1, and the partner with 1.
            Assert.True(a.Reserve("1:2", 10, 0));
            Assert.True(a.Reserve("1:2", 10, 1));
            Assert.True(a.Reserve("1:2", 20, 1));
            // Player 10 is not a member of 1:3, so the reservation there fails.
            Assert.False(a.Reserve("1:3", 10, 1));
            a.Expire(10);
            Assert.Empty(a.Occupants);
        }

        [Fact]
        public void NightRewardsNeedBothPresentAndUnchangedAndComeOnceADay()
        {
            var a = Linked(out var link);
            a.Reserve("1:2", 10, 0);
            a.Reserve("1:2", 20, 0);
            // Only the owner confirms, so the first capture returns nobody.
            a.Confirm(10, "1:2", 0);
            a.BeginNight(0);
            Assert.Empty(a.CaptureNightRewards(1, 1));
            // Once 20 confirms and the night begins again, the receipt already stored for 20 with
            // Day 1 leaves only 10 in the result of the call with 1, 1.
            a.Confirm(20, "1:2", 0);
            a.BeginNight(0);
            a.Data.Receipts.Add(new Receipt { Player = 20, Day = 1 });
            Assert.Equal(new long[] { 10 }, a.CaptureNightRewards(1, 1));
            // Changing Revision after BeginNight makes the capture return nobody; setting it back
            // restores the earlier match.
            link.Revision++;
            Assert.Empty(a.CaptureNightRewards(1, 1));
            link.Revision--;
            // After the owner is released, CompleteNight with the same arguments returns nobody.
            a.Release(10);
            Assert.Empty(a.CompleteNight(1, 1));
        }

        [Fact]
        public void LoadedLinksAreClosedWhenLinkedAndNamesCleaned()
        {
            var data = new WorldData();
            // This link has both A and B set, so loading closes it and cleans both names.
            data.Links.Add(new Link { User = 1, Id = 2, A = 10, B = 20, Open = true, OwnerName = " <Astrid$> ", PartnerName = "Bjorn\n" });
            // This link has no B, so its leftover PartnerName is cleared to empty.
            data.Links.Add(new Link { User = 1, Id = 3, A = 30, Open = true, PartnerName = "Gone" });
            var a = new Authority(data);
            // The Authority constructor does the cleaning in place, on the list the caller passed
            // in.
            Assert.False(data.Links[0].Open);
            // Surrounding spaces, the angle brackets, the dollar sign and the newline are all
            // stripped.
            Assert.Equal("Astrid", data.Links[0].OwnerName);
            Assert.Equal("Bjorn", data.Links[0].PartnerName);
            Assert.Equal("", data.Links[1].PartnerName);
            // UpdateName returns true only when a stored name actually changes: the new name for
            // 20 does, the repeat does not, and the unknown player 99 matches nothing.
            Assert.True(a.UpdateName(20, "Björn"));
            Assert.False(a.UpdateName(20, "Björn"));
            Assert.False(a.UpdateName(99, "Nobody"));
        }

        [Fact]
        public void BedIdentityMatchesTheOwnersUniqueTokenOrALegacyBedThatDidNotMove()
        {
            var link = new Link { A = 10, BedPrefab = 5, BedToken = "t", SpawnX = 1 };
            var mine = new BedIdentityCandidate { User = 7, Id = 8, Owner = 10, Prefab = 5, Token = "t", SpawnX = 40 };
            // While the link has a token, a candidate at SpawnX 40 still matches; the one with the
            // same token but owner 11 is skipped.
            Assert.Same(mine, BedIdentity.Resolve(link, new[] { mine, new BedIdentityCandidate { Owner = 11, Prefab = 5, Token = "t" } }));
            // Two candidates of owner 10 carrying the same token make the match ambiguous, so the
            // result is null.
            Assert.Null(BedIdentity.Resolve(link, new[] { mine, new BedIdentityCandidate { Owner = 10, Prefab = 5, Token = "t" } }));
            // With the token emptied, the match falls back to owner, prefab and spawn position:
            // 1.05 lies near 1, while SpawnX 40 does not.
            link.BedToken = "";
            var near = new BedIdentityCandidate { Owner = 10, Prefab = 5, SpawnX = 1.05f };
            Assert.Same(near, BedIdentity.Resolve(link, new[] { mine, near }));
            // Candidates at 1.05 and 0.95 are both 0.05 away from 1, so neither is chosen.
            Assert.Null(BedIdentity.Resolve(link, new[] { near, new BedIdentityCandidate { Owner = 10, Prefab = 5, SpawnX = 0.95f } }));
            // Bind writes the candidate's user and id into the key as "7:8" and copies its token
            // into the link.
            BedIdentity.Bind(link, mine);
            Assert.Equal("7:8", link.Key);
            Assert.Equal("t", link.BedToken);
        }

        [Fact]
        public void CustomTextKeepsKnownSectionsWithinLimitsAndWarnsOfTheRest()
        {
            // The input has text before any section, a lowercase section with a # comment and a
            // repeated line, an unknown section, a wake line, and one line that is a character
            // over MaxLineLength.
            var bank = CustomTextBank.Parse("\uFEFFloose\n[dreams]\n# note\nA dream\nA dream\n[Other]\nlost\n[Wake]\nA wake\n" + new string('x', CustomTextBank.MaxLineLength + 1));
            // Section names match regardless of case, the comment is dropped and the repeated
            // dream is kept once; Dreams and Wake hold keys into Text.
            Assert.Equal("A dream", bank.Text[bank.Dreams.Single()]);
            Assert.Equal("A wake", bank.Text[bank.Wake.Single()]);
            // The overlong line does not fail the parse; it only sets the limits warning.
            Assert.StartsWith("Custom text limits exceeded", bank.Warning);
            Assert.Contains("outside", CustomTextBank.Parse("loose").Warning);
            Assert.Contains("Unknown", CustomTextBank.Parse("[Other]").Warning);
            // Six hundred entries are cut down to MaxEntries.
            Assert.Equal(CustomTextBank.MaxEntries, CustomTextBank.Parse("[Wake]\n" + string.Join("\n", Enumerable.Range(0, 600))).Wake.Length);
            // Custom ignores the flag, yet 0, 0 gives false; Mixed needs the flag and a third
            // argument below 10, so 9 passes and 10 does not.
            Assert.True(CustomTextBank.UseCustom("Custom", false, 99, 1));
            Assert.False(CustomTextBank.UseCustom("Custom", false, 0, 0));
            Assert.True(CustomTextBank.UseCustom("Mixed", true, 9, 1));
            Assert.False(CustomTextBank.UseCustom("Mixed", true, 10, 1));
            Assert.False(CustomTextBank.UseCustom("Mixed", false, 0, 1));
        }

        [Fact]
        public void CustomTextFileTooLargeOrNotUtf8FallsBack()
        {
            var path = Path.GetTempFileName();
            // Bytes the loader cannot read as text produce a warning rather than an exception.
            File.WriteAllBytes(path, new byte[] { 0x5B, 0xFF, 0xFE, 0x5D });
            Assert.StartsWith("Cannot read custom text", CustomTextBank.Load(path).Warning);
            // MaxFileBytes + 1 single-byte characters put the file exactly one byte over the
            // limit.
            File.WriteAllText(path, new string('#', CustomTextBank.MaxFileBytes + 1));
            Assert.StartsWith("Custom file exceeds", CustomTextBank.Load(path).Warning);
        }

        [Fact]
        public void DreamBucketsFollowToneIntensityAndRoll()
        {
            // Under Mixed the roll picks the bucket even with Mild intensity: 44 is still Neutral,
            // 45 starts Romantic, 75 gives Bawdy Mild and 95 gives Bawdy Spicy.
            Assert.Equal("Neutral", DreamSelection.Bucket("Mixed", "Mild", 44));
            Assert.Equal("Romantic", DreamSelection.Bucket("Mixed", "Mild", 45));
            Assert.Equal("Bawdy Mild", DreamSelection.Bucket("Mixed", "Mild", 75));
            Assert.Equal("Bawdy Spicy", DreamSelection.Bucket("Mixed", "Mild", 95));
            // Bawdy with Spicy intensity splits at 35; with Mild it stays Bawdy Mild even at 99.
            Assert.Equal("Bawdy Mild", DreamSelection.Bucket("Bawdy", "Spicy", 34));
            Assert.Equal("Bawdy Spicy", DreamSelection.Bucket("Bawdy", "Spicy", 35));
            Assert.Equal("Bawdy Mild", DreamSelection.Bucket("Bawdy", "Mild", 99));
            Assert.Equal("Romantic", DreamSelection.Bucket("Romantic", "Spicy", 99));
            Assert.Equal("Neutral", DreamSelection.Bucket("Custom", "Spicy", 99));
            // Rolls run from 0 to 99, and 100 throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => DreamSelection.Bucket("Neutral", "Mild", 100));
            Assert.Equal("Bawdy", DreamSelection.Tone("Bawdy Spicy"));
        }

        [Fact]
        public void DreamHistoryAvoidsRecentKeysUntilAllWereShown()
        {
            // The history keeps the last 2 picks, and the picker returns index 0 whatever n is, so
            // the first key not held in the history wins.
            var history = new DreamHistory(2);
            var keys = new[] { "a", "b", "c" };
            Assert.Equal("a", history.Pick(keys, n => 0, true));
            Assert.Equal("b", history.Pick(keys, n => 0, true));
            Assert.Equal("c", history.Pick(keys, n => 0, true));
            // After a, b and c the history holds b and c, so a is free again.
            Assert.Equal("a", history.Pick(keys, n => 0, true));
            // When every key is recent, the only key is still returned rather than nothing.
            Assert.Equal("a", history.Pick(new[] { "a" }, n => 0, true));
            // With false the history is not consulted, so a comes back although it is recent.
            Assert.Equal("a", history.Pick(keys, n => 0, false));
            Assert.Equal("", history.Pick(new string[0], n => 0, true));
        }

        [Fact]
        public void PendingDreamIsConsumedOnceAndOnlyByItsSession()
        {
            var dream = new PendingDreamSession();
            // Session 0 cannot prepare a dream.
            Assert.False(dream.CanPrepare(0));
            dream.Prepare(1, "text");
            Assert.False(dream.CanPrepare(1));
            // Another session can neither consume the waiting text nor clear it: Clear(2) leaves
            // session 1's text in place.
            Assert.False(dream.TryConsume(2, out _));
            dream.Clear(2);
            Assert.True(dream.TryConsume(1, out var text));
            Assert.Equal("text", text);
            // The text is handed out only once.
            Assert.False(dream.TryConsume(1, out _));
            dream.Prepare(3, "other");
            // Clear with no argument drops whatever is pending.
            dream.Clear();
            Assert.False(dream.TryConsume(3, out _));
        }

        [Fact]
        public void JournalReplaysOnlyTheLatestRequest()
        {
            var journal = new RequestJournal<string>();
            journal.Remember(5, "five");
            journal.Remember(4, "four");
            // Request 4, arriving after 5, neither replaces it nor becomes replayable, while ids
            // above 5 count as new.
            Assert.False(journal.IsNew(5));
            Assert.True(journal.IsNew(6));
            Assert.Equal("five", journal.Replay(5));
            Assert.Null(journal.Replay(4));
        }

        [Fact]
        public void HelloRetriesEveryThreeSecondsThenEveryFifteen()
        {
            var retry = new ClientSyncRetry();
            // Nothing is sent while the second argument is false.
            Assert.False(retry.ShouldSend(0, false, false));
            Assert.True(retry.ShouldSend(0, true, false));
            // After the first send, the next ones come every 3 s, at 3, 6 and 9; 2.9 is too early.
            Assert.False(retry.ShouldSend(2.9, true, false));
            Assert.True(retry.ShouldSend(3, true, false));
            Assert.True(retry.ShouldSend(6, true, false));
            Assert.True(retry.ShouldSend(9, true, false));
            Assert.Equal(4, retry.Attempts);
            // After four attempts the interval becomes 15 s, so 12 is refused and 24 is the next
            // send.
            Assert.False(retry.ShouldSend(12, true, false));
            Assert.True(retry.ShouldSend(24, true, true));
            // 38 falls before 24 + 15 = 39, so nothing is sent.
            Assert.False(retry.ShouldSend(38, true, false));
        }

        [Fact]
        public void CharacterIsTrustedOnlyWhenOwnedByItsConnectionAndProfile()
        {
            // The character id 7 comes back only when the first two ids are equal and non-zero; a
            // fourth argument must equal it as well, so 8 against 7 gives 0.
            Assert.Equal(7, CharacterIdentity.Resolve(1, 1, 7));
            Assert.Equal(0, CharacterIdentity.Resolve(1, 2, 7));
            Assert.Equal(0, CharacterIdentity.Resolve(0, 0, 7));
            Assert.Equal(0, CharacterIdentity.Resolve(1, 1, 7, 8));
            Assert.Equal(7, CharacterIdentity.Resolve(1, 1, 7, 7));
        }

        [Fact]
        public void SpawnChangesLeaveOnlyForAnotherPointAndRestoreHappensOnce()
        {
            // With the other arguments as given here, setting either the first or the last
            // argument to true turns the answer to false.
            Assert.True(SharedBedPersistence.ShouldLeaveOnSpawnChange(false, false, true, true, true, true, false));
            Assert.False(SharedBedPersistence.ShouldLeaveOnSpawnChange(true, false, true, true, true, true, false));
            Assert.False(SharedBedPersistence.ShouldLeaveOnSpawnChange(false, false, true, true, true, true, true));
            var gate = new SpawnRestoreGate();
            // The gate allows one restore and then refuses until Reset; after Reset, a true
            // argument still refuses.
            Assert.True(gate.ShouldRestore(false));
            Assert.False(gate.ShouldRestore(false));
            gate.Reset();
            Assert.False(gate.ShouldRestore(true));
        }

        [Fact]
        public void GameplaySettingsAreClampedAndSlotsKeptApart()
        {
            // A NaN duration falls back to 3600, Health 50 is cut to 10 and SpawnAY -9 to -3.
            var g = new Gameplay { Duration = float.NaN, Health = 50, SleepAX = 0.1f, SleepBX = 0.2f, SpawnAY = -9 }.Normalize();
            Assert.Equal(3600, g.Duration);
            Assert.Equal(10, g.Health);
            // The two sleep slots, given close together on the positive side, end up apart at
            // -0.45 and 0.45.
            Assert.Equal(-0.45f, g.SleepAX);
            Assert.Equal(0.45f, g.SleepBX);
            Assert.Equal(-3, g.SpawnAY);
        }

        [Fact]
        public void XmlStoreRoundTripsSavesWithBackupAndRejectsDtdAndOversizedData()
        {
            // The folder is new under temp, so Save has to create it.
            var path = Path.Combine(Path.GetTempPath(), "wsa-" + Guid.NewGuid().ToString("N"), "world.xml");
            XmlStore.Save(path, new WorldData { World = 1 });
            // After the second save, path + ".bak" holds the first save's content.
            XmlStore.Save(path, new WorldData { World = 2, Links = { new Link { A = 3, OwnerName = "Åsa" } } });
            var data = XmlStore.Decode<WorldData>(File.ReadAllText(path));
            Assert.Equal("Åsa", data.Links.Single().OwnerName);
            Assert.Equal(1, XmlStore.Decode<WorldData>(File.ReadAllText(path + ".bak")).World);
            // A document type declaration with an entity is refused.
            Assert.ThrowsAny<Exception>(() => XmlStore.Decode<WorldData>("<!DOCTYPE x [<!ENTITY e \"e\">]><WorldData/>"));
            // Input of 2,000,001 characters is over the decoder's limit and throws
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => XmlStore.Decode<WorldData>(new string(' ', 2000001)));
        }
    }
}
