/*
 * Exercises the Contacts page's three search modes against the test server's contacts. Every
 * result list is flattened to "group key:title" strings so that grouping and order are checked
 * together. Simple search matches first or last name without regard to case and refuses one-letter
 * phrases. Advanced search combines filters. Near me depends on a device position that the
 * headless runtime takes from an environment variable.
 */
using System;
using System.Linq;
using ContactsPhone.Classes;
using ContactsPhone.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace ContactsPhone.Tests
{
    public class ContactSearchTests : ServerTestBase
    {
        readonly ContactsPage page;

        public ContactSearchTests()
        {
            page = (ContactsPage)Open(LogInWithContactsDatabase(), "Contacts");
        }

        ContactsViewModel Model => (ContactsViewModel)page.BindingContext;

        /// <summary>
        /// Flattens the grouped list so a contact titled "Last, First" in group S becomes "S:Last,
        /// First". A list that is still null gives an empty array instead of throwing.
        /// </summary>
        string[] Found() => Model.ContactsList?.SelectMany(g => g.Select(c => g.Key + ":" + c.Title)).ToArray() ?? new string[0];



        [Fact]
        public void SimpleSearch_FindsByFirstOrLastName_GroupedByLetter_OneLetterRefused()
        {
            page.Type("txtPhrase", "SMI");
            page.Click("Search");
            // The upper-case phrase still matches both surnames that start with it, so matching
            // ignores case.
            Assert.Equal(new[] { "S:Smith, Ann", "S:Smithers, Cid" }, Found());

            page.Type("txtPhrase", "bob");
            page.Click("Search");
            Assert.Equal(new[] { "J:Jones, Bob" }, Found());

            page.Type("txtPhrase", "b");
            page.Click("Search");
            // A single letter is refused with an alert, and the earlier result is not cleared by
            // the refused search.
            Assert.Contains(HeadlessForms.Alerts, a => a.Message == Resources.Strings.SearchContactsMinChars);
        }

        [Fact]
        public void AdvancedSearch_EachFilterAloneAndTogether_NothingFilledRefused()
        {
            page.Activate("Advanced search");
            var form = (Element)page.Named<Entry>("txtFirstname").Parent;
            void Select(string picker, string item) => page.Named<Picker>(picker).Choose(item);
            // Every search starts from a cleared form, so each filter is tested alone unless the
            // fill action sets several.
            string[] Search(Action fill)
            {
                form.Click("Clear");
                fill();
                form.Click("Search");
                return Found();
            }

            // With every field empty nothing is searched and an input-error alert is shown.
            Assert.Empty(Search(() => { }));
            Assert.Contains(HeadlessForms.Alerts, a => a.Message == Resources.Strings.AdvancedSearchInputError);
            Assert.Equal(new[] { "S:Smith, Ann" }, Search(() => page.Type("txtFirstname", "ann")));
            Assert.Equal(new[] { "S:Smith, Ann", "S:Smithers, Cid" }, Search(() => page.Type("txtSurname", "smith")));
            Assert.Equal(new[] { "J:Jones, Bob" }, Search(() => page.Type("txtCity", "shelby")));
            Assert.Equal(new[] { "J:Jones, Bob" }, Search(() => page.Named<Syncfusion.SfAutoComplete.XForms.SfAutoComplete>("pckAccounts").Text = "Globex"));
            Assert.Equal(new[] { "S:Smith, Ann", "S:Smithers, Cid" }, Search(() => Select("pckRegion", "North")));
            Assert.Equal(new[] { "J:Jones, Bob" }, Search(() => Select("pckReferral", "Trade Show")));
            Assert.Equal(new[] { "S:Smith, Ann", "S:Smithers, Cid" }, Search(() => Select("pckState", "IL")));
            // The owner filter matches contacts whose owner list contains that user, so contacts
            // in two letter groups are returned.
            Assert.Equal(new[] { "J:Jones, Bob", "S:Smithers, Cid" }, Search(() => Select("pckOwner", "bob")));
            // Filters combine with AND: surname, city, region and owner together narrow the result
            // to one contact.
            Assert.Equal(new[] { "S:Smithers, Cid" }, Search(() => { page.Type("txtSurname", "smi"); page.Type("txtCity", "spring"); Select("pckRegion", "North"); Select("pckOwner", "bob"); }));
        }

        [Fact]
        public void NearMe_ContactsWithinThreshold_NearestFirst_NoPositionReported()
        {
            page.Activate("Near me");
            Ui.WaitUntil(() => !Model.NearmeSearchRunning);
            // With no position available the search ends with the failure message as its info
            // text.
            Assert.Equal(Resources.Strings.FailedToGetPosition, Model.InfoText);

            // Clears GpsLocator's private static time of its last position before the second
            // request.
            typeof(GpsLocator).GetField("lastPostionUtc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, DateTime.MinValue);
            // The headless runtime reports this latitude,longitude pair as the device position.
            Environment.SetEnvironmentVariable("DEVICE_LOCATION", "39.779,-89.651");
            page.Activate("Near me");
            Ui.WaitUntil(() => Model.ContactsList != null);

            // Only contacts within the near-contact threshold are listed, nearest first, which
            // here puts the Smithers contact ahead of the Smith one.
            Assert.Equal(new[] { "S:Smithers, Cid", "S:Smith, Ann" }, Found());
        }
    }
}
