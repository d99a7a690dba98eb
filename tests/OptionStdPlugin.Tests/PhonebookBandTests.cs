/*
 * Covers phonebook memory selection, writing and listing entries, and band listing and selection
 * on one shared default card. Facts that touch the phonebook first select the memory they need,
 * because the selection persists across facts.
 */
using System.Collections.Generic;
using MelsatiaMobile;
using Xunit;

namespace OptionStdPlugin.Tests
{
    public class PhonebookBandTests : IClassFixture<DefaultCard>
    {
        private readonly DefaultCard host;

        public PhonebookBandTests(DefaultCard host)
        {
            this.host = host;
        }

        /// <summary>
        /// This builds an entry from its index, number and name only.
        /// </summary>
        private static PhonebookEntry entry(int index, string number, string name)
        {
            PhonebookEntry entry = new PhonebookEntry();
            entry.Index = index;
            entry.Number = number;
            entry.Name = name;
            return entry;
        }

        [Fact]
        public void Memory_IsSelectedAndDescribed()
        {
            Assert.True(host.Plugin.SetActiveMemory("ME"));
            Assert.True(host.Plugin.SetActiveMemory("SM"));
            // The rejected XX selection must leave SM active, so the settings read next describe
            // SM.
            Assert.False(host.Plugin.SetActiveMemory("XX"));
            PhonebookMemory memory = host.Plugin.GetMemorySettings();
            Assert.Equal(250, memory.TotalLocations);
            Assert.Equal(14, memory.MaxRecordLength);

            // Raising the card's SM size after the settings were read must not change the range:
            // GetEntries still asks for 1 to 250, the figure read before.
            host.Card.Phonebooks["SM"].Size = 300;
            int sent = host.Card.Count;
            host.Plugin.GetEntries();
            Assert.True(host.Card.Received("AT+CPBR=1,250", sent));
        }

        [Fact]
        public void SaveEntry_WritesIntoTheSelectedMemory()
        {
            Assert.True(host.Plugin.SetActiveMemory("ME"));
            Assert.True(host.Plugin.SaveEntry(entry(2, "+441632960002", "Second")));
            Assert.True(host.Plugin.SaveEntry(entry(0, "01632960001", "First")));
            Assert.True(host.Plugin.SaveEntry(entry(0, "01632960003", "Third")));
            Assert.False(host.Plugin.SaveEntry(entry(501, "01632960004", "Fourth")));
            SortedDictionary<int, PhonebookEntry> saved = host.Card.Phonebooks["ME"].Entries;
            Assert.Equal(new int[] { 1, 2, 3 }, saved.Keys);
            Assert.Equal("First", saved[1].Name);
            Assert.Equal("+441632960002", saved[2].Number);
            Assert.True(host.Card.Received("AT+CPBW=2,\"+441632960002\",145,\"Second\""));
            Assert.True(host.Card.Received("AT+CPBW=,\"01632960001\",129,\"First\""));
        }

        [Fact]
        public void GetEntries_ListsTheSavedEntries()
        {
            Assert.True(host.Plugin.SetActiveMemory("SM"));
            host.Plugin.SaveEntry(entry(7, "+441632960007", "Ann"));
            // The comma inside the name checks that the listing is parsed by quoted fields and not
            // split at every comma.
            host.Plugin.SaveEntry(entry(9, "01632960009", "Bob, Jr"));
            PhonebookCollection entries = host.Plugin.GetEntries();
            Assert.Equal(2, entries.Count);
            Assert.Equal(7, entries[0].Index);
            Assert.Equal("+441632960007", entries[0].Number);
            Assert.Equal("Ann", entries[0].Name);
            Assert.Equal(9, entries[1].Index);
            Assert.Equal("Bob, Jr", entries[1].Name);
        }

        [Fact]
        public void Bands_AreListedAndSelected()
        {
            // Setting the band on the card is seen at once, so ActiveBand reads the card each
            // time.
            host.Card.Band = 3;
            Assert.Equal(3, host.Plugin.ActiveBand.Value);
            BandsCollection bands = host.Plugin.SupportedBands;
            Assert.Equal(5, bands.Count);
            // Band value 3 is the third entry, index 2.
            Assert.True(bands[2].Selected);

            Assert.True(host.Plugin.SelectBand(bands[1]));
            Assert.Equal(2, host.Card.Band);
            Assert.Equal(2, host.Plugin.ActiveBand.Value);
            // Selecting another band clears Selected on the old entry in the same collection.
            Assert.False(bands[2].Selected);

            // Unknown band value 9 is refused, and the card keeps band 2.
            Assert.False(host.Plugin.SelectBand(new Band("", 9, false)));
            Assert.Equal(2, host.Card.Band);
            Assert.Equal(2, host.Plugin.ActiveBand.Value);
        }
    }
}
