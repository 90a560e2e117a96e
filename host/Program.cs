/*
 * Runs plug-ins from a command script, one command a line. Main reads lines from a script file or
 * from standard input, skips blank lines and lines starting with #, echoes each line as "> line"
 * and passes it to Run. Run splits the line into words and acts on the first word. The views list
 * is a stack of open forms: View is the top one, commands that open forms push onto it, and Run
 * drops closed views after each command. One ClientSession serves every command; after each
 * command Main waits for background work and pushes the client's last report if it is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Engine;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;

namespace K3Host
{
    /// <summary>
    /// Reads commands, one a line, from a file or standard input, does the platform's part for each
    /// and prints what the plug-ins did. Usage: K3Host [--reset] [script]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Open forms in the order they were opened. The last one is where commands act, and
        /// "custom ^" reaches the one before it.
        /// </summary>
        private static readonly List<FormView> views = new List<FormView>();
        /// <summary>
        /// Created in Main before the first Run; every command goes through it.
        /// </summary>
        private static ClientSession client;
        /// <summary>
        /// Created by the first unint command and kept for the rest of the run, so later unint
        /// commands list everything received since then.
        /// </summary>
        private static UnintServer unint;

        /// <summary>
        /// Throws instead of returning null, so a command with no open form is printed as a host
        /// error.
        /// </summary>
        private static FormView View
        {
            get { return views.LastOrDefault() ?? throw new InvalidOperationException("no form is open"); }
        }

        /// <summary>
        /// Top view as a list form; any other kind of form throws.
        /// </summary>
        private static ListFormView List
        {
            get { return View as ListFormView ?? throw new InvalidOperationException("the open form is not a list"); }
        }

        /// <summary>
        /// Always returns 0, because each failing command is caught and printed on its own line.
        /// </summary>
        public static int Main(string[] args)
        {
            // UTF-8 without a byte-order mark, so the output does not begin with BOM bytes.
            Console.OutputEncoding = new UTF8Encoding(false);
            Database.Create(args.Contains("--reset"));
            // The first argument that doesn't start with -- is the script path. With no such
            // argument, commands come from standard input.
            var script = args.FirstOrDefault(a => !a.StartsWith("--"));
            var input = script == null ? Console.In : new StreamReader(script, Encoding.UTF8);
            // Plug-in output gets the same two-space indent as the host's replies, so it prints
            // under the echoed command.
            client = new ClientSession { Output = line => Console.WriteLine("  " + line) };
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank and # lines are skipped and not echoed.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try
                {
                    Run(line);
                    // Runs after the command and before the report check, so background output
                    // prints under this command.
                    ClientSession.WaitBackground();
                    // a report run by its filter form's OK is the form the user now works in
                    if (client.LastReport != null && !client.LastReport.IsClosed && !views.Contains(client.LastReport)) views.Add(client.LastReport);
                }
                catch (Exception ex)
                {
                    // Prints only the message, not the stack; the loop goes on with the next line.
                    Console.WriteLine("  host error: " + ex.Message);
                }
            }
            return 0;
        }

        /// <summary>
        /// Splits on white space, except that a double-quoted run becomes one word without its
        /// quotes. Example: set FName "a b" 2 gives set, FName, a b, 2.
        /// </summary>
        private static List<string> Split(string line)
        {
            return Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        }

        /// <summary>
        /// Optional row index at position index: -1 when that word is missing. A word that is not a
        /// number throws FormatException, which Main prints.
        /// </summary>
        private static int Row(List<string> a, int index)
        {
            return a.Count > index ? int.Parse(a[index]) : -1;
        }

        /// <summary>
        /// a[0] is the command, matched without regard to case. rest is the raw text after it,
        /// trimmed, for commands that take free text. Missing words throw index errors, which Main
        /// reports.
        /// </summary>
        private static void Run(string line)
        {
            var a = Split(line);
            // Cut from the raw line, so quotes survive. Example: "port  x y" gives "x y".
            var rest = line.Length > a[0].Length ? line.Substring(a[0].Length).Trim() : "";
            switch (a[0].ToLowerInvariant())
            {
                case "org": client.SetOrg(long.Parse(a[1])); break;
                case "subsystem": client.SubSystemId = a.Count > 1 ? a[1] : null; break;
                case "user": client.Context.UserId = long.Parse(a[1]); break;
                // The class is found by simple name in the assembly that holds
                // BarcodeInventoryDataEdit. First throws when no type there has that name and
                // implements IScheduleService.
                case "schedule":
                    {
                        // schedule CLASS: the platform's scheduler runs the schedule plug-in in the client's context
                        var type = typeof(Kingdee.K3.BD.BarCode.Business.PlugIn.BarcodeInventoryDataEdit).Assembly.GetTypes().First(t => t.Name == a[1] && typeof(Kingdee.BOS.Contracts.IScheduleService).IsAssignableFrom(t));
                        ((Kingdee.BOS.Contracts.IScheduleService)Activator.CreateInstance(type)).Run(client.Context, new Kingdee.BOS.Core.Schedule { Id = a[1] });
                        Console.WriteLine("  ran schedule " + a[1]);
                        break;
                    }
                // open FORMID [PK] [KEY=VALUE ...]: the first later word without = is the primary
                // key and the KEY=VALUE words are parameters. Example: open F 100 a=1 gives key
                // 100 and a = "1". A repeated key makes ToDictionary throw.
                case "open":
                    {
                        var pk = a.Skip(2).FirstOrDefault(x => !x.Contains("="));
                        var custom = a.Skip(2).Where(x => x.Contains("=")).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => (object)x.Substring(x.IndexOf('=') + 1));
                        views.Add(client.Open(a[1], pk, custom));
                        break;
                    }
                case "list":
                    {
                        // list FORMID [with KEY=VALUE ...] [FILTER]
                        var filter = rest.Substring(a[1].Length).Trim();
                        // Example: list F with a=1 FQty > 0 gives parameter a = "1" and filter
                        // "FQty > 0". A repeated key here keeps the last value.
                        var custom = new Dictionary<string, object>();
                        if (a.Count > 2 && a[2] == "with")
                        {
                            // Only the unbroken run of KEY=VALUE words after with counts as
                            // parameters. The first word without = starts the filter, which is
                            // then rebuilt from words, so its quotes are lost.
                            var pars = a.Skip(3).TakeWhile(x => x.Contains("=")).ToList();
                            foreach (var x in pars) custom[x.Substring(0, x.IndexOf('='))] = x.Substring(x.IndexOf('=') + 1);
                            filter = string.Join(" ", a.Skip(3 + pars.Count));
                        }
                        views.Add(client.OpenList(a[1], filter, custom));
                    }
                    // The new list's contents are printed at once.
                    foreach (var l in View.Show()) Console.WriteLine("  " + l);
                    break;
                // set/setid/setnumber FIELD VALUE [ROW]: the row is -1 when left out, and the
                // value is passed as a string.
                case "set": View.Model.SetValue(a[1], a[2], Row(a, 3)); break;
                case "setid": View.Model.SetItemValueByID(a[1], a[2], Row(a, 3)); break;
                case "setnumber": View.Model.SetItemValueByNumber(a[1], a[2], Row(a, 3)); break;
                case "newrow": View.Model.CreateNewEntryRow(a[1]); break;
                case "delrow": View.Model.DeleteEntryRow(a[1], int.Parse(a[2])); break;
                // report FORMID with a=1 gives a = "1". Without with, the per-word test fails
                // every time and no parameters are passed.
                case "report":
                    {
                        // report FORMID [with KEY=VALUE ...]: its filter form, else the report with the parameters
                        var custom = a.Skip(3).Where(x => a.Count > 2 && a[2] == "with" && x.Contains("=")).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => (object)x.Substring(x.IndexOf('=') + 1));
                        var view = client.OpenReport(a[1], custom);
                        // The returned view may already be on the stack; it is pushed only once.
                        if (!views.Contains(view)) views.Add(view);
                        break;
                    }
                // Casts the top view, so a form that is not a report throws InvalidCastException.
                case "page": ((ReportView)View).ShowPage(int.Parse(a[1])); break;
                case "unint":
                    {
                        // unint: the anti-counterfeit platform stand-in (started once) takes the configured organisations' URL; it prints what it received
                        if (unint == null)
                        {
                            unint = UnintServer.Start();
                            // Sets FURL on every row of the table, not on one organisation only.
                            Database.Execute("UPDATE T_UN_ANTICOUNTERFEITINGORG SET FURL=@url", new[] { new Kingdee.BOS.SqlParam("@url", Kingdee.BOS.KDDbType.String, unint.Url) });
                            Console.WriteLine("  unint " + unint.Url);
                        }
                        // Lists everything received since the server started on each call, not
                        // only new entries. The second part is printed as one-line JSON.
                        foreach (var r in unint.Received) Console.WriteLine("  received " + r.Item1 + " " + r.Item2.ToString(Newtonsoft.Json.Formatting.None));
                        break;
                    }
                case "select":
                    // Three forms: on a report the words are data-source row indexes; on a list
                    // they are row indexes; on other forms the first word is the grid key and the
                    // rest are row indexes. For reports and grids the selection is replaced.
                    if (View is ReportView report) report.SelectedDataRows = a.Skip(1).Select(r => report.Model.DataSource.Rows[int.Parse(r)]).ToArray();
                    else if (View is ListFormView) List.Select(a.Skip(1).Select(int.Parse).ToArray());
                    else View.GetControl<EntryGrid>(a[1]).SelectedRows = a.Skip(2).Select(int.Parse).ToArray();
                    break;
                case "bar": View.ClickBarItem(a[1]); break;
                case "print": View.Print(a.Count > 1 && a[1] == "preview"); break;
                case "port": View.PortData(rest); break;
                case "entrybar": View.ClickEntryBarItem(a[1]); break;
                case "button": View.ClickButton(a[1]); break;
                // f7 FIELD [VALUE|-] [ROW]: a dash or a missing second word passes null.
                case "f7": View.F7(a[1], Row(a, 3), a.Count > 2 && a[2] != "-" ? a[2] : null); break;
                case "custom":
                    {
                        // "^": the open form's client raises the event on the form that showed it
                        var target = a[1] == "^" ? views[views.Count - 2] : View;
                        // "^" needs at least two open forms, or views[Count - 2] throws. Removing
                        // it shifts the event words back to a[1] and a[2]. Words from the fourth
                        // on are joined with single spaces into the last argument, or null when
                        // there are none.
                        if (a[1] == "^") a.RemoveAt(1);
                        target.RaiseCustomEvent(a[1], a[2], false, a.Count > 3 ? string.Join(" ", a.Skip(3)) : null);
                        break;
                    }
                case "op": View.DoOperation(a[1]); break;
                // dblclick ROW [GRID]: the row comes first. With a grid key that grid's row is
                // double-clicked; without one the top view must be a list.
                case "dblclick":
                    if (a.Count > 2) View.DoubleClickRow(a[2], int.Parse(a[1]));
                    else List.DoubleClick(int.Parse(a[1]));
                    break;
                case "cell": View.ClickCell(a[1], int.Parse(a[2])); break;
                case "reply":
                    // Any word other than yes, in any case, replies no.
                    if (!client.Reply(a[1].Equals("yes", StringComparison.OrdinalIgnoreCase))) Console.WriteLine("  no message box is open");
                    break;
                case "return":
                    if (!client.Return(rest)) Console.WriteLine("  no form waits for data");
                    break;
                case "child":
                    {
                        var child = client.OpenShown();
                        if (child == null) Console.WriteLine("  no form waits for data");
                        else views.Add(child);
                        break;
                    }
                case "show":
                    foreach (var l in View.Show(a.Count > 1 ? a[1] : null)) Console.WriteLine("  " + l);
                    break;
                case "close":
                    // the form's close button runs its Close operation
                    View.DoOperation("Close");
                    break;
                // This throws, like any failing command, so the sweep of closed views below is
                // skipped for this line.
                default: throw new ArgumentException("unknown command " + a[0]);
            }
            // Runs after each successful command, so View points at an open form again.
            views.RemoveAll(v => v.IsClosed);
        }
    }
}
