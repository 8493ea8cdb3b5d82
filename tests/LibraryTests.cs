/*
 * Tests the library service: a first check creates the library file with every table named in the
 * LibraryDB script and fills in the default unit aliases. A second check on an older file must
 * restore dropped tables and refill their default rows while keeping rows the user added. Under a
 * Greek UI culture, the same check must rebuild the removed MPDescr column from the Greek and
 * English descriptions and set MSRMNTIsVisible by language. Each test runs in a fresh temporary
 * folder from TempFolder, so each CheckedLibrary call creates or reopens the library file there.
 */
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text.RegularExpressions;
using HostServices;
using Xunit;

namespace exnHost.Tests
{
  public class LibraryTests : TempFolder
  {
    /// <summary>
    /// Starts the service the way the host does: construct it, then call CheckDBEx.
    /// </summary>
    private exnLibHostServices CheckedLibrary()
    {
      var library = new exnLibHostServices(new DatastoreSpec());
      library.CheckDBEx();
      return library;
    }

    [Fact]
    public void FirstUseCreatesTheLibraryWithItsDefaultData()
    {
      var library = CheckedLibrary();
      Assert.True(File.Exists(Folder + "\\exnLIB.sdf"));
      // Every CREATE TABLE name found in the LibraryDB script resource must exist; the matched
      // text serves as the failure message.
      foreach (Match table in Regex.Matches(new ResourceManager("exnHost.exnResources", typeof(exnLibHostServices).Assembly).GetString(LibraryService.LibraryDB), @"CREATE TABLE \[(\w+)\]"))
        Assert.True(library.Datastore.TableExists(table.Groups[1].Value), table.Value);
      // The expected count of 3 and the LF row that maps to ft come from exnLIBData.xml, which
      // LoadDefaultData reads from the program's folder.
      Assert.Equal(3L, Scalar(library, "Select count(*) From alcLIBUnitAliases"));
      Assert.Equal("ft", Scalar(library, "Select Unit From alcLIBUnitAliases Where UnitAlias = 'LF'"));
    }

    [Fact]
    public void OlderLibraryGetsTheMissingTablesAndKeepsItsRows()
    {
      var library = CheckedLibrary();
      library.Datastore.ExecScript("Insert Into alcLIBMeasurements (MSRMNTLocal, MSRMNTIsVisible) Values ('en', 1)", null);
      library.Datastore.ExecScript("Drop Table alcLIBDocSpecs", null);
      library.Datastore.ExecScript("Drop Table alcLIBUnitAliases", null);

      library = CheckedLibrary();
      Assert.True(library.Datastore.TableExists("alcLIBDocSpecs"));
      // The table was dropped together with its rows, so a count of 3 means it was recreated and
      // filled exactly once.
      Assert.Equal(3L, Scalar(library, "Select count(*) From alcLIBUnitAliases"));
      // The user's row in a table that was not dropped survives the second check.
      Assert.Equal(1L, Scalar(library, "Select count(*) From alcLIBMeasurements"));
    }

    [Fact]
    public void OlderLibraryInGreekGetsLocalDescriptionsAndVisibility()
    {
      var library = CheckedLibrary();
      library.Datastore.ExecScript("Insert Into alcLIBMeasurements (MSRMNTLocal) Values ('el'), ('en')", null);
      library.Datastore.ExecScript("Insert Into alcLIBMeasurementsParams (MPDescrEL, MPDescrEN) Values (N'Μήκος', 'Length'), (N'Εμβαδόν', '')", null);
      library.Datastore.ExecScript("Alter Table alcLIBMeasurementsParams Drop Column MPDescr", null);
      library.Datastore.ExecScript("Alter Table alcLIBMeasurements Drop Column MSRMNTIsVisible", null);

      var culture = CultureInfo.CurrentUICulture;
      // The check runs under el-GR; the culture is restored in finally so that a failing check
      // cannot leave it set for later tests.
      CultureInfo.CurrentUICulture = new CultureInfo("el-GR");
      try
      {
        library = CheckedLibrary();
      }
      finally
      {
        CultureInfo.CurrentUICulture = culture;
      }
      // A Greek description with a non-empty English one becomes "Greek (English)"; when the
      // English one is empty, the Greek stands alone.
      Assert.Equal("Μήκος (Length)", Scalar(library, "Select MPDescr From alcLIBMeasurementsParams Where MPDescrEN = 'Length'"));
      Assert.Equal("Εμβαδόν", Scalar(library, "Select MPDescr From alcLIBMeasurementsParams Where MPDescrEN = ''"));
      // Of the two rows, only the 'el' one, which matches the UI language, is made visible.
      Assert.Equal("el", Scalar(library, "Select group_concat(MSRMNTLocal) From alcLIBMeasurements Where MSRMNTIsVisible = 1"));
    }
  }
}
