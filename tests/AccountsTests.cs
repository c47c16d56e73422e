/*
 * Checks Accounts against a konten.json written by hand into a throwaway config folder, reading
 * every result back through Load. Each test instance points XDG_CONFIG_HOME at a new temp folder
 * before the store is built. Save writes raw JSON, Added demands acceptance, and Decrypt reverses
 * the password protection with the store's private Entropy. Alice and Kept list the fields that a
 * replacing Add and Touch must leave alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Seltevel.Launcher
{
    // Each test gets a fresh ApplicationData folder (XDG_CONFIG_HOME under Mono), never the
    // user's own konten.json.
    public sealed class AccountsTests
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens; xUnit builds a new instance per
        /// test, so every test gets its own folder.
        /// </summary>
        private readonly string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Accounts store;

        public AccountsTests()
        {
            // This must come before new Accounts(); the assertion below confirms that the store's
            // path landed inside the temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            store = new Accounts();
            Assert.StartsWith(folder, store.Path);
        }

        // Writes konten.json; single quotes stand for double quotes.
        private void Save(string json)
        {
            // The fresh folder does not exist yet, so it is created before the first write.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(store.Path));
            // Because every apostrophe becomes a double quote, test JSON cannot contain a literal
            // apostrophe.
            File.WriteAllText(store.Path, json.Replace('\'', '"'));
        }

        // Adds an account that must be accepted and gives its number.
        private int Added(string login, string password)
        {
            int nr;
            Assert.Null(store.Add(login, password, out nr));
            return nr;
        }

        private static string Decrypt(string stored)
        {
            // Unprotect needs the same entropy and CurrentUser scope that the store used, so the
            // private static field is read by reflection.
            byte[] entropy = (byte[])typeof(Accounts).GetField("Entropy", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Number 3 comes before number 1 and lacks most fields, so Load has to sort and fill
        /// defaults.
        /// </summary>
        private const string Stored = "{'plaetze':[{'nr':3,'login':'carol','name':'Carol'}," +
            "{'nr':1,'login':'Alice','name':'Main','passwort':'x','region':2,'server':3,'kanal':1,'figur':4,'figur_name':'Hero','zuletzt':'then'}]}";

        // Number 1 of Stored: the fields that a replacing Add and Touch keep.
        private static readonly object[] Alice = { "Alice", "Main", 2, 3, 1, 4, "Hero" };

        private static object[] Kept(Account a)
        {
            // Same order as the Alice array.
            return new object[] { a.Login, a.Name, a.Region, a.Server, a.Channel, a.CharacterSlot, a.CharacterName };
        }

        [Fact]
        public void Load_ListsAccountsInNumberOrder()
        {
            Save(Stored);
            List<Account> accounts = store.Load();
            Assert.Equal(new[] { 1, 3 }, accounts.ConvertAll(a => a.Nr));
            Account a1 = accounts[0];
            Assert.Equal(Alice, Kept(a1));
            // Protected holds the stored passwort text unchanged, and LastUsed holds zuletzt.
            Assert.Equal(new[] { "x", "then" }, new[] { a1.Protected, a1.LastUsed });
        }

        [Fact]
        public void Load_DropsBadRowsAndFallsBack()
        {
            // Only the two rows numbered 6 survive. Numbers 0 and 7 are out of range, number 2 has
            // no login, the quoted "4" is not a number, and 5 is not an object.
            Save("{'plaetze':[{'nr':0,'login':'zero'},{'nr':7,'login':'seven'},{'nr':2},{'nr':'4','login':'quoted'},5," +
                "{'nr':6,'login':'f','figur':'1','region':'2','zuletzt':9},{'nr':6,'login':'g'}]}");
            List<Account> accounts = store.Load();
            Assert.Equal(new[] { "f", "g" }, accounts.ConvertAll(a => a.Login));
            // The string figur and region values fall back to -1 and 0, and the numeric zuletzt
            // becomes null.
            Assert.Equal(-1, accounts[0].CharacterSlot);
            Assert.Equal(0, accounts[0].Region);
            Assert.Null(accounts[0].LastUsed);
            // A missing name loads as an empty string; only Add fills it from the login.
            Assert.Equal("", accounts[0].Name);
        }

        [Fact]
        public void Load_GivesNoAccountsWithoutAReadableFile()
        {
            Assert.Empty(store.Load());
            // Truncated JSON, a top-level array, a plaetze that is not an array, and an empty file
            // all load as an empty list.
            foreach (string text in new[] { "{'plaetze':[{'nr':1,'login':'a'}", "[]", "{'plaetze':5}", "" })
            {
                Save(text);
                Assert.Empty(store.Load());
            }
        }

        [Fact]
        public void Add_StoresEncryptedPasswordUnderSmallestFreeNumber()
        {
            Save(Stored);
            // The login is trimmed, and 2 is the smallest number not taken by 1 or 3; the next add
            // gets 4.
            Assert.Equal(2, Added("  bob ", "secret"));
            Assert.Equal(4, Added("dave", "pw"));
            Account bob = store.Load()[1];
            // Without a given name, the trimmed login also becomes the name.
            Assert.Equal(new[] { "bob", "bob" }, new[] { bob.Login, bob.Name });
            Assert.NotEqual("secret", bob.Protected);
            Assert.Equal("secret", Decrypt(bob.Protected));
        }

        [Fact]
        public void Add_RefusesBadInputAndFailedSave()
        {
            int nr;
            // Thirty characters is the longest accepted length. The padded 30-character login
            // accepted below shows that trimming happens before the length check.
            string thirty = new string('a', 30);
            foreach (string login in new[] { null, "   ", thirty + "b" })
                Assert.Equal("Enter your account name.", store.Add(login, "pw", out nr));
            foreach (string password in new[] { null, "", thirty + "b" })
                Assert.Equal("Enter your password.", store.Add("a", password, out nr));
            Assert.Empty(store.Load());

            // An unreadable file is left as it is, not saved over with an empty list.
            Save("{'plaetze':[{'nr':1,'login':'a'}");
            // Add loads first and refuses to save when the file cannot be read.
            Assert.Equal("The account list could not be saved.", store.Add("b", "pw", out nr));
            Assert.Equal("{\"plaetze\":[{\"nr\":1,\"login\":\"a\"}", File.ReadAllText(store.Path));
            File.Delete(store.Path);

            Added(" " + thirty + " ", thirty);
            // A directory at the path plus ".new" makes the save fail, so the earlier account
            // stays the only one.
            Directory.CreateDirectory(store.Path + ".new");
            Assert.Equal("The account list could not be saved.", store.Add("b", "pw", out nr));
            Assert.Single(store.Load());
        }

        [Fact]
        public void Add_FullListTakesOnlyKnownLogins()
        {
            int nr;
            for (int i = 1; i <= Accounts.Max; i++) Added("user" + i, "pw");
            Assert.Equal("All 6 places are taken. Remove an account first.", store.Add("user7", "pw", out nr));
            // When the list is full, a login matching in another case still reuses its number 3.
            Assert.Equal(3, Added("USER3", "new"));
            Assert.Equal(Accounts.Max, store.Load().Count);
        }

        [Fact]
        public void Add_SameLoginInOtherCaseOnlyChangesPassword()
        {
            Save(Stored);
            // The stored login keeps its spelling "Alice", and LastUsed is unchanged; only the
            // password is replaced.
            Assert.Equal(1, Added("ALICE", "new"));
            List<Account> accounts = store.Load();
            Assert.Equal(2, accounts.Count);
            Account a1 = accounts[0];
            Assert.Equal(Alice, Kept(a1));
            Assert.Equal("then", a1.LastUsed);
            Assert.Equal("new", Decrypt(a1.Protected));
        }

        [Fact]
        public void Remove_DeletesAccountAndFreesItsNumber()
        {
            Save(Stored);
            store.Remove(1);
            // Removing a number that does not exist changes nothing, and the freed number 1 is
            // reused by the next add.
            store.Remove(5);
            Assert.Equal(new[] { 3 }, store.Load().ConvertAll(a => a.Nr));
            Assert.Equal(1, Added("erin", "pw"));
        }

        [Fact]
        public void Touch_StoresUtcTimeAndKeepsOtherFields()
        {
            Save(Stored);
            DateTime before = DateTime.UtcNow;
            store.Touch(1);
            // Touching a missing number adds no account, so the count stays 2.
            store.Touch(2);
            List<Account> accounts = store.Load();
            Assert.Equal(2, accounts.Count);
            Account a1 = accounts[0];
            // With RoundtripKind, a trailing Z parses as Utc, which shows the time was stored as
            // UTC.
            DateTime used = DateTime.Parse(a1.LastUsed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            Assert.Equal(DateTimeKind.Utc, used.Kind);
            Assert.InRange(used, before, DateTime.UtcNow);
            Assert.Equal(Alice, Kept(a1));
            Assert.Equal("x", a1.Protected);
            // The untouched account keeps a null LastUsed.
            Assert.Null(accounts[1].LastUsed);
        }
    }
}
