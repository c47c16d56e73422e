/*
 * Runs one verb from the command line against an Accounts store, then prints every stored account
 * with its number, login, name and last use. With no arguments it only lists; an unknown verb or a
 * wrong argument count prints the usage and returns 2 without listing.
 */
using System;

namespace Seltevel.Launcher
{
    // Beispiel: list | add LOGIN PASSWORD | touch NR | remove NR, danach immer die Liste.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Accounts store = new Accounts();
            string verb = args.Length > 0 ? args[0] : "list";
            if (verb == "add" && args.Length == 3)
            {
                int nr;
                string message = store.Add(args[1], args[2], out nr);
                // A null message means Add accepted the account, so the number from the out
                // parameter is printed instead.
                Console.WriteLine(message ?? "Saved as number " + nr + ".");
            }
            else if (verb == "touch" && args.Length == 2) store.Touch(int.Parse(args[1]));
            else if (verb == "remove" && args.Length == 2)
            {
                // Remove reports false when the list could not be written; Touch gives no result
                // to report.
                if (!store.Remove(int.Parse(args[1]))) Console.WriteLine("The account list could not be saved.");
            }
            else if (verb != "list")
            {
                Console.WriteLine("Usage: list | add LOGIN PASSWORD | touch NR | remove NR");
                // Returns before the listing, so bad input shows only the usage line.
                return 2;
            }

            // A LastUsed of null is printed as "never".
            foreach (Account account in store.Load())
                Console.WriteLine(account.Nr + "  " + account.Login + "  " + account.Name + "  " + (account.LastUsed ?? "never"));
            return 0;
        }
    }
}
