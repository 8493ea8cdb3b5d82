using System;
using System.IO;
using ILStandardLIB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace exnHost.Tests
{
  // Each test keeps its files in a folder of its own, which AppDataFolder points at.
  public abstract class TempFolder : IDisposable
  {
    /// <summary>
    /// The trailing "/" lets tests append a bare file name to Folder.
    /// </summary>
    protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName + "/";

    protected TempFolder()
    {
      // AppDataFolder is static, so this works only because test parallelization is disabled for
      // the assembly.
      ilStandardLIB.AppDataFolder = Folder;
    }

    /// <summary>
    /// This returns the first column of the first row and throws when the query gives no rows.
    /// </summary>
    protected static object Scalar(HostServices.Service service, string sql)
    {
      return service.Datastore.CreateAndLoadDatatable("t", sql).Rows[0][0];
    }

    public void Dispose()
    {
      // The recursive delete removes the database files each test created.
      Directory.Delete(Folder, true);
    }
  }
}
