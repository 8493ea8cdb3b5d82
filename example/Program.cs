// Stands in for the host application that loads exnHost: creates the two services, checks the library, and runs
// one project job a verb.
using System;
using System.Data;
using System.IO;
using System.Text;
using exnHost;
using HostServices;

static class Program
{
  [STAThread]
  static void Main(string[] args)
  {
    // The library service is created, checked and dropped at once; only what the check does to the
    // library file matters, and it happens before any project verb runs.
    new exnLibHostServices(new DatastoreSpec()).CheckDBEx();
    var projects = new exnProjectsHostServices(new DatastoreSpec());
    // With no arguments the verb is the empty string, which falls through to the usage text under
    // default.
    switch (args.Length > 0 ? args[0] : "")
    {
      case "new":
        // new needs three more arguments (file, code, title); a missing one throws
        // IndexOutOfRangeException, as drawing and tree do without theirs. On success it prints
        // ProjGID, otherwise "failed".
        Console.WriteLine(projects.SetupNewProject(Guid.NewGuid(), args[1], args[2], args[3], null) ? projects.ProjGID : "failed");
        break;
      case "open":
        Console.WriteLine(projects.SelectProject(Guid.NewGuid(), args.Length > 1 ? args[1] : null));
        break;
      case "drawing":
        // The project is selected first so that the query below runs against that file; the
        // returned Guid is not used.
        projects.SelectProject(Guid.NewGuid(), args[1]);
        Console.WriteLine(projects.DrawingExistsInProject(args[2], args[3]));
        break;
      case "tree":
        projects.SelectProject(Guid.NewGuid(), args[1]);
        // Without a third argument, null is passed as prms.
        foreach (DataRow row in projects.LoadWBSMeasurementsTree(Guid.NewGuid(), args.Length > 2 ? args[2] : null).Rows)
          Console.WriteLine(string.Join(" | ", row.ItemArray));
        break;
      case "params":
        // Any word other than save takes the load branch, and params with no word at all throws.
        if (args[1] == "save")
          projects.SaveTemplateParams(new MemoryStream(Encoding.UTF8.GetBytes(args[2])));
        else
        {
          var ms = projects.LoadTemplateParams();
          Console.WriteLine(ms == null ? "(none saved)" : Encoding.UTF8.GetString(ms.ToArray()));
        }
        break;
      default:
        Console.WriteLine("verbs: new FILE CODE TITLE | open [FILE] | drawing FILE DRNGGID TITLE | tree FILE [MSRMNTGID] | params save TEXT | params load");
        break;
    }
  }
}
