/*
 * Tests the projects service against a project file in each test's temporary folder. The tests
 * cover creating a project; opening it through SelectProject or InitProject; the drawing-title
 * check; the work-package tree with its quantities and measurement rows; template parameters; and
 * upgrades of older files. The upgrade tests first build a current project, then set
 * alcDBStatus.DBVersion back and remove what the older version lacked, so that opening the file
 * must run the update steps from that version onward. Each service is a new
 * exnProjectsHostServices over its own DatastoreSpec.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using HostServices;
using Xunit;

namespace exnHost.Tests
{
  public class ProjectsTests : TempFolder
  {
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own GID.
    /// </summary>
    private readonly Guid m_ProjGID = Guid.NewGuid();

    private string ProjectFile => Folder + "project.sdf";

    private exnProjectsHostServices NewProject(Guid projGID)
    {
      var service = new exnProjectsHostServices(new DatastoreSpec());
      // The code contains a quote so that the test can check it is written into SQL intact; it is
      // read back unchanged below.
      Assert.True(service.SetupNewProject(projGID, ProjectFile, "P'1", "First project", null));
      return service;
    }

    private exnProjectsHostServices Open()
    {
      var service = new exnProjectsHostServices(new DatastoreSpec());
      // Opening must return the GID stored in the file.
      Assert.Equal(m_ProjGID, service.SelectProject(Guid.NewGuid(), ProjectFile));
      return service;
    }

    [Fact]
    public void NewProjectHoldsItsRowsAndOpensWithoutUpgrade()
    {
      var service = NewProject(m_ProjGID);
      var project = service.Datastore.CreateAndLoadDatatable("p", "Select * From alcPMProjects").Rows.Cast<DataRow>().Single();
      // The first three columns are expected to be GID, code and title; the GID must load as a
      // Guid, not as text, for the comparison to hold.
      Assert.Equal(new object[] { m_ProjGID, "P'1", "First project" }, project.ItemArray.Take(3));
      // The first folder that SetupNewProject adds must also appear as the '00FL' node in
      // alcTMTreesEx.
      Assert.Equal(Scalar(service, "Select FLDRGID From alcPMFolders"), Scalar(service, "Select ObjGID From alcTMTreesEx Where ObjType = '00FL'"));
      Assert.Equal("2.02", Scalar(service, "Select DBVersion From alcDBStatus"));

      // Naming the file in DatastoreSpec and passing Guid.Empty to InitProject opens the project
      // without SelectProject; the version staying at 2.02 shows that no upgrade ran.
      var opened = new exnProjectsHostServices(new DatastoreSpec { Filename = ProjectFile });
      Assert.Equal(m_ProjGID, opened.InitProject(Guid.NewGuid(), Guid.Empty));
      Assert.Equal("2.02", Scalar(opened, "Select DBVersion From alcDBStatus"));
    }

    [Fact]
    public void OpenReturnsTheProjectAndFailsWithoutAProjectRow()
    {
      NewProject(m_ProjGID);
      Assert.Equal(m_ProjGID.ToString(), Open().ProjGID);

      // The same file is set up again with Guid.Empty, and opening it must then throw
      // InvalidOperationException.
      NewProject(Guid.Empty);
      Assert.Throws<InvalidOperationException>(() => Open());
    }

    [Fact]
    public void DrawingTitleIsTakenOnlyByAnotherDrawing()
    {
      var service = NewProject(m_ProjGID);
      Guid first = Guid.NewGuid(), second = Guid.NewGuid();
      // 'Joe''s plan' is the SQL form of Joe's plan; the checks below pass the title unescaped, so
      // the service must handle the quote itself.
      service.Datastore.ExecScript(string.Format("Insert Into alcPMDrawings (DRNGGID, DRNGTitle) Values ('{0}', 'Joe''s plan'), ('{1}', 'Site')", first, second), null);

      // A title counts as taken only when a different drawing holds it: the drawing's own GID, or
      // a title no drawing has, gives false, and a null GID is accepted.
      Assert.True(service.DrawingExistsInProject(second.ToString(), "Joe's plan"));
      Assert.False(service.DrawingExistsInProject(first.ToString(), "Joe's plan"));
      Assert.False(service.DrawingExistsInProject(null, "Roof"));
    }

    [Fact]
    public void TreeHoldsWorkPackagesWithTheirQuantitiesAndMeasurements()
    {
      var service = NewProject(m_ProjGID);
      Guid wp1 = Guid.NewGuid(), wp2 = Guid.NewGuid(), m1 = Guid.NewGuid(), m2 = Guid.NewGuid();
      service.Datastore.ExecScript(string.Format("Insert Into alcPMWP (WPGID, WPProjGID, WPDescr) Values ('{0}', '{2}', 'Walls'), ('{1}', '{2}', 'Floors')", wp1, wp2, m_ProjGID), null);
      // Both work packages hang from the root (Guid.Empty) at positions 1 and 2.
      service.Datastore.ExecScript(string.Format("Insert Into alcTMTrees (ObjGID, ObjParentGID, ObjType, ObjPos) Values ('{0}', '{2}', '00WP', 1), ('{1}', '{2}', '00WP', 2)", wp1, wp2, Guid.Empty), null);
      service.Datastore.ExecScript(string.Format("Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTDescr) Values ('{0}', 'Wall length'), ('{1}', 'Floor area')", m1, m2), null);
      // m2 is linked to both packages, with the values 4 and 1.
      service.Datastore.ExecScript(string.Format("Insert Into alcPMMeasurementWPs (MSRMNTGID, WPGID, ProjGID, Value) Values ('{0}', '{2}', '{4}', 2.5), ('{1}', '{2}', '{4}', 4), ('{1}', '{3}', '{4}', 1)", m1, m2, wp1, wp2, m_ProjGID), null);

      var tree = service.LoadWBSMeasurementsTree(Guid.NewGuid(), null);
      // Qnt is the sum of each package's values: Walls 2.5 + 4 = 6.5, Floors 1, in that order.
      Assert.Equal(new object[] { 6.5, 1.0 }, tree.Select("ObjType = '00WP'").Select(r => r["Qnt"]));
      // There is one measurement row per link, so m2 appears under both packages.
      Assert.Equal(3, tree.Select("ObjType = '00MM'").Length);
      var wall = tree.Select("MSRMNTGID = '" + m1 + "'").Single();
      // m1 was inserted first and got MSRMNTId 1, so its ObjPos is 1000000 + 1 = 1000001, and its
      // parent is its work package.
      Assert.Equal(new object[] { "00MM", 1000001L, wp1 }, new[] { wall["ObjType"], Convert.ToInt64(wall["ObjPos"]), wall["ObjParentGID"] });
      // Only these three columns remain editable, and they appear in this order.
      Assert.Equal(new[] { "WPDescr", "Qnt", "MeasurementVisible" }, tree.Columns.Cast<DataColumn>().Where(c => !c.ReadOnly).Select(c => c.ColumnName));

      // Passing m2 as prms narrows the tree to that measurement: with MSRMNTId 2 it appears twice
      // at 1000002, and the quantities are 4 + 1 = 5.
      var floor = service.LoadWBSMeasurementsTree(Guid.NewGuid(), m2).Rows.Cast<DataRow>();
      Assert.Equal(new object[] { 1000002L, 1000002L }, floor.Select(r => (object)Convert.ToInt64(r["ObjPos"])));
      Assert.Equal(5.0, floor.Sum(r => (double)r["Qnt"]));
    }

    [Fact]
    public void TreeRulesReachTheHostThroughTheBaseClass()
    {
      // The service is typed as the base class so that the calls go through its abstract members;
      // no project is opened.
      ProjectsService service = new exnProjectsHostServices(new DatastoreSpec());
      Assert.Equal(Guid.Empty, service.GetGroupParent(new DataTable()));
      Assert.True(service.AllowMoveLeft(new DataTable(), Guid.NewGuid()));
    }

    [Fact]
    public void TemplateParamsComeBackAsSaved()
    {
      var service = new exnProjectsHostServices(new DatastoreSpec());
      // The temporary folder is new, so nothing has been saved yet and null is expected.
      Assert.Null(service.LoadTemplateParams());
      service.SaveTemplateParams(new MemoryStream(new byte[] { 1, 2, 3 }));
      Assert.Equal(new byte[] { 1, 2, 3 }, service.LoadTemplateParams().ToArray());
    }

    [Fact]
    public void OpeningVersion1_009UpgradesItTo2_02()
    {
      // Makes a 2.02 project look like 1.009: it adds measurements with the old unit names LF and
      // SF, sets the version back and drops three tables.
      var service = NewProject(m_ProjGID);
      service.Datastore.ExecScript(string.Format("Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTUnit) Values ('{0}', 'LF'), ('{1}', 'SF')", Guid.NewGuid(), Guid.NewGuid()), null);
      service.Datastore.ExecScript("Update alcDBStatus Set DBVersion = '1.009'", null);
      foreach (var table in new[] { "alcPMMsrmntParams", "alcPMMsrmntFormulae", "alcPMMsrmntRebarElements" })
        service.Datastore.ExecScript("Drop Table " + table, null);

      var opened = Open();
      // After the upgrade, LF reads ft and SF reads sq ft, in MSRMNTId order.
      Assert.Equal("ft sq ft", string.Join(" ", opened.Datastore.CreateAndLoadDatatable("u", "Select MSRMNTUnit From alcPMMeasurements Order By MSRMNTId").Rows.Cast<DataRow>().Select(r => r[0])));
      Assert.True(opened.Datastore.TableExists("alcPMMsrmntParams") && opened.Datastore.TableExists("alcPMMsrmntFormulae"));
      // The rebar table comes back with its index; in SQLite the index shows up as a row of
      // sqlite_master.
      Assert.Equal(1L, Scalar(opened, "Select count(*) From sqlite_master Where name = 'alcPMMsrmntRebarElements_I01'"));
      // The test expects three nodes: the folder that already existed plus one for each
      // measurement.
      Assert.Equal(3L, Scalar(opened, "Select count(*) From alcTMTreesEx"));
      Assert.Equal("2.02", Scalar(opened, "Select DBVersion From alcDBStatus"));
    }

    [Fact]
    public void OpeningVersion2_01RestoresTheRebarIndex()
    {
      var service = NewProject(m_ProjGID);
      // Only the index is removed, so the 2.01 to 2.02 step alone must restore it.
      service.Datastore.ExecScript("Drop Index alcPMMsrmntRebarElements_I01", null);
      service.Datastore.ExecScript("Update alcDBStatus Set DBVersion = '2.01'", null);

      var opened = Open();
      Assert.Equal(1L, Scalar(opened, "Select count(*) From sqlite_master Where name = 'alcPMMsrmntRebarElements_I01'"));
      Assert.Equal("2.02", Scalar(opened, "Select DBVersion From alcDBStatus"));
    }
  }
}
