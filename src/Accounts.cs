/*
 * Keeps up to six saved account slots in a JSON file under the user's roaming application data
 * folder, with each password stored only as DPAPI-encrypted Base64 text. Load reads and filters
 * the file into Account objects sorted by slot number. Add, Remove and Touch each reload the whole
 * list, change it in memory and pass it to Write, which serializes every entry back. The
 * unreadable flag set by the latest Load ties the two halves together: while it is set, Write
 * refuses to save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Seltevel.Launcher
{
    // Gespeicherte Konten: Ordner %APPDATA%\Kebab2, Datei konten.json, bis zu 6 Plätze, Passwörter
    // grundsätzlich nur mit dem Windows-Schutz (DPAPI) des jeweiligen Benutzers.
    internal sealed class Account
    {
        /// <summary>
        /// Slot number; Load keeps only entries from 1 to Max, and Add gives a new account the
        /// smallest unused number.
        /// </summary>
        public int Nr;
        public string Name = "";
        public string Login = "";
        /// <summary>
        /// Base64 of the DPAPI-protected UTF-8 password, saved under the key "passwort"; it can
        /// only be decrypted by the same Windows user with the same entropy bytes.
        /// </summary>
        public string Protected = "";
        public int Region;
        public int Server;
        public int Channel;
        /// <summary>
        /// -1 when no slot is chosen; Load also falls back to -1 when "figur" is missing or not an
        /// int.
        /// </summary>
        public int CharacterSlot = -1;
        public string CharacterName = "";
        /// <summary>
        /// UTC time in round-trip "o" format as written by Touch, or null if never used or not
        /// stored as a string.
        /// </summary>
        public string LastUsed;
    }

    internal sealed class Accounts
    {
        // Sechs feste Plätze.
        public const int Max = 6;

        // Datei konten.json im Ordner Kebab2 unter %APPDATA%.
        public readonly string Path;

        // Set by Load when konten.json exists but could not be read, so that Write does not save
        // the empty or partial list over it.
        private bool unreadable;

        public Accounts()
        {
            // Resolved once per instance from the current user's roaming application data folder.
            Path = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Kebab2",
                "konten.json");
        }

        // Ohne Datei oder bei einem nicht lesbaren Bestand gibt es einfach keine Plätze.
        // Einträge ohne gültige Nummer oder ohne Login werden weggelassen.
        public List<Account> Load()
        {
            List<Account> accounts = new List<Account>();
            // Reset on every call, so a later successful read clears an earlier failure and Write
            // works again.
            unreadable = false;
            try
            {
                if (!File.Exists(Path)) return accounts;

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string text = File.ReadAllText(Path, Encoding.UTF8);
                // Anything other than a JSON object at the top level, or no "plaetze" key, counts
                // as an empty but readable list.
                Dictionary<string, object> root = serializer.DeserializeObject(text) as Dictionary<string, object>;
                object listRaw;
                if (root == null || !root.TryGetValue("plaetze", out listRaw)) return accounts;
                if (!(listRaw is System.Collections.IEnumerable list)) return accounts;

                foreach (object item in list)
                {
                    Dictionary<string, object> row = item as Dictionary<string, object>;
                    if (row == null) continue;
                    Account account = new Account
                    {
                        Nr = Int(row, "nr", 0),
                        Name = Str(row, "name"),
                        Login = Str(row, "login"),
                        Protected = Str(row, "passwort"),
                        Region = Int(row, "region", 0),
                        Server = Int(row, "server", 0),
                        Channel = Int(row, "kanal", 0),
                        CharacterSlot = Int(row, "figur", -1),
                        CharacterName = Str(row, "figur_name"),
                        LastUsed = row.TryGetValue("zuletzt", out object last) ? last as string : null
                    };
                    // Rows outside 1..Max or with an empty login are dropped silently; dropped
                    // rows are gone from the file after the next Write.
                    if (account.Nr < 1 || account.Nr > Max || account.Login.Length == 0) continue;
                    accounts.Add(account);
                }
            }
            catch (Exception)
            {
                // Eine leere, gekürzte oder von Hand geänderte Datei ergibt keine Plätze.
                unreadable = true;
            }
            // Also runs after an exception, so any rows read before the failure come back sorted
            // by Nr.
            accounts.Sort(delegate (Account x, Account y) { return x.Nr.CompareTo(y.Nr); });
            return accounts;
        }

        private static string Str(Dictionary<string, object> row, string key)
        {
            object value;
            return (row.TryGetValue(key, out value) && value is string) ? (string)value : "";
        }

        private static int Int(Dictionary<string, object> row, string key, int fallback)
        {
            object value;
            // Only values the serializer produced as int count; strings, fractions or a missing
            // key give the fallback.
            return (row.TryGetValue(key, out value) && value is int) ? (int)value : fallback;
        }

        // Legt ein Konto an oder ersetzt dasselbe. Der erste freie Platz ist dabei die kleinste
        // freie Nummer.
        public string Add(string login, string password, out int nr)
        {
            nr = 0;
            // The trimmed login is what gets stored and compared, so " abc " and "abc" match the
            // same slot.
            login = (login ?? "").Trim();
            if (login.Length == 0 || login.Length > 30) return "Enter your account name.";
            // Both limits return a message instead of throwing; a null result from Add means
            // success.
            if (string.IsNullOrEmpty(password) || password.Length > 30) return "Enter your password.";

            List<Account> accounts = Load();
            // Logins match without regard to case, so re-adding "Abc" over "abc" only replaces the
            // password.
            Account replaced = accounts.Find(delegate (Account a)
            {
                return string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase);
            });
            // A full list still accepts a login that already has a slot.
            if (replaced == null && accounts.Count >= Max) return "All " + Max + " places are taken. Remove an account first.";

            string protectedPassword;
            try
            {
                // CurrentUser scope ties the ciphertext to this Windows account, and the fixed
                // Entropy bytes must be passed again to decrypt it.
                protectedPassword = Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException e)
            {
                return "The password could not be encrypted: " + e.Message;
            }

            // Only the password changes; name, server, character and last-used values of the
            // existing slot stay as they were.
            if (replaced != null)
            {
                replaced.Protected = protectedPassword;
                nr = replaced.Nr;
            }
            else
            {
                // Walks upward from 1 until a number is unused: with slots 1, 2 and 4 taken, free
                // ends at 3.
                int free = 1;
                while (accounts.Exists(delegate (Account a) { return a.Nr == free; })) free++;
                nr = free;
                accounts.Add(new Account { Nr = free, Name = login, Login = login, Protected = protectedPassword });
            }

            // If the last Load could not read the file, Write returns false and this message is
            // given even though encryption worked.
            return Write(accounts) ? null : "The account list could not be saved.";
        }

        // Returns false when the list could not be saved.
        public bool Remove(int nr)
        {
            List<Account> accounts = Load();
            // An unknown number removes nothing, but the list is still written back and the result
            // reflects that save.
            accounts.RemoveAll(delegate (Account a) { return a.Nr == nr; });
            return Write(accounts);
        }

        public void Touch(int nr)
        {
            List<Account> accounts = Load();
            Account account = accounts.Find(delegate (Account x) { return x.Nr == nr; });
            // Nothing is written when the slot does not exist.
            if (account == null) return;
            // The result of Write is ignored here, so a failed save goes unnoticed by the caller.
            account.LastUsed = DateTime.UtcNow.ToString("o");
            Write(accounts);
        }

        private bool Write(List<Account> list)
        {
            // Guards an existing but unreadable file from being overwritten with the partial list
            // Load returned.
            if (unreadable) return false;
            try
            {
                List<object> entries = new List<object>();
                foreach (Account account in list)
                {
                    entries.Add(new Dictionary<string, object>
                    {
                        { "nr", account.Nr },
                        { "name", account.Name },
                        { "login", account.Login },
                        { "passwort", account.Protected },
                        { "region", account.Region },
                        { "server", account.Server },
                        { "kanal", account.Channel },
                        { "figur", account.CharacterSlot },
                        { "figur_name", account.CharacterName },
                        { "zuletzt", account.LastUsed }
                    });
                }
                Dictionary<string, object> root = new Dictionary<string, object>
                {
                    { "format", 1 },
                    { "hinweis", "Kebab 2 accounts. Passwords are encrypted with Windows DPAPI and only readable by this Windows user." },
                    { "plaetze", entries }
                };
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // Writing to a separate ".new" file first leaves konten.json intact if
                // serialization or the disk write fails.
                string tmp = Path + ".new";
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(root), new UTF8Encoding(false));
                // File.Replace swaps the new file over an existing one without keeping a backup; a
                // first save simply renames it into place.
                if (File.Exists(Path)) File.Replace(tmp, Path, null); else File.Move(tmp, Path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Eigener Entropie-Wert statt des leeren Defaults.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GhMetin2.Konten.v1");
    }
}
