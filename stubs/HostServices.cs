// Stand-in for the maker's HostServices framework (not here, not served by any registry): the base classes that
// exnHost overrides, with only the members that it calls, written from those calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ILVSLib.Datastores;

namespace HostServices
{
  public enum ApplicationMode { Standard }

  public enum DataItem { project, msrmntstree }

  public enum DBTbl { UnitAliases }

  public class DatastoreSpec : DatastoreSpecBase
  {
  }

  public abstract class Service
  {
    public delegate void exnDBUpdate();

    protected DatastoreSpec dsSpec;
    protected Datastore m_Datastore;

    protected Service(DatastoreSpec dsSpec)
    {
      this.dsSpec = dsSpec;
    }

    public abstract Datastore Datastore { get; }

    protected abstract string DBScript { get; }

    protected abstract void CheckDB();

    protected virtual bool PerformCheckDBEx => true;

    // The host calls it once after creating a service.
    public void CheckDBEx()
    {
      if (PerformCheckDBEx)
        CheckDB();
    }
  }

  public abstract class LibraryService : Service
  {
    public const string LibraryDB = "LibraryDB";

    protected LibraryService(DatastoreSpec dsSpec) : base(dsSpec)
    {
    }

    // Inserts the default rows of those tables (null: all) from the data file in the program's folder.
    protected void LoadDefaultData(HashSet<DBTbl> tables)
    {
      var data = new DataSet();
      data.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exnLIBData.xml"));
      foreach (DBTbl tbl in tables ?? new HashSet<DBTbl>((DBTbl[])Enum.GetValues(typeof(DBTbl))))
        foreach (DataRow row in data.Tables["alcLIB" + tbl].Rows)
        {
          var cols = row.Table.Columns.Cast<DataColumn>();
          Datastore.ExecScript(string.Format("Insert Into alcLIB{0} ({1}) Values ({2})", tbl, string.Join(",", cols.Select(c => c.ColumnName)), string.Join(",", cols.Select(c => "N'" + row[c].ToString().Replace("'", "''") + "'"))), null);
        }
    }
  }

  public abstract class ProjectsService : Service
  {
    public const string ProjectsDB = "ProjectsDB";

    // Position of a measurement row in the work-package tree: this base plus its MSRMNTId.
    protected int m_MsrmntNoBase = 1000000;
    protected Guid m_DBGID = Guid.NewGuid();
    protected bool CheckingDB;
    protected string[] DBVersions;
    protected exnDBUpdate[] exnDBUpdateMethods;

    protected ProjectsService(DatastoreSpec dsSpec) : base(dsSpec)
    {
      SetDBUpdateInfo();
    }

    public string ProjGID { get; private set; }

    public void SetProjGID(Guid projGID)
    {
      ProjGID = projGID.ToString();
    }

    protected abstract ApplicationMode AppMode { get; }
    protected abstract void SetDBUpdateInfo();
    protected abstract void dbUpdateV2_00_01();
    protected abstract void dbUpdateV2_01_02();
    public abstract bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn);
    public abstract Guid SelectProject(Guid operationId, string projSpec = null);
    public abstract Guid InitProject(Guid operationId, Guid projGID);
    public abstract bool DrawingExistsInProject(string DRNGGID, string DRNGTitle);
    public abstract DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null);
    public abstract MemoryStream LoadTemplateParams();
    public abstract void SaveTemplateParams(MemoryStream ms);
    public abstract object GetGroupParent(DataTable dt);
    public abstract bool AllowMoveLeft(DataTable dt, object CurRowWPGID);

    // Runs in order each method whose version is above the file's (alcDBStatus.DBVersion, '' before that table),
    // storing its version after it; true when one ran.
    private bool RunDBUpdates(string[] versions, exnDBUpdate[] methods)
    {
      var ran = false;
      for (var i = 0; i < versions.Length; i++)
      {
        var ver = Datastore.TableExists("alcDBStatus") ? Datastore.CreateAndLoadDatatable("ver", "Select DBVersion From alcDBStatus").Rows[0][0].ToString() : "";
        if (string.CompareOrdinal(versions[i], ver) <= 0)
          continue;
        methods[i]();
        Datastore.ExecScript(string.Format("Update alcDBStatus Set DBVersion = '{0}'", versions[i]), null);
        ran = true;
      }
      return ran;
    }

    protected bool DBUpdate()
    {
      return RunDBUpdates(DBVersions, exnDBUpdateMethods);
    }

    protected bool CheckDBV2()
    {
      return RunDBUpdates(new[] { "2.01", "2.02" }, new exnDBUpdate[] { dbUpdateV2_00_01, dbUpdateV2_01_02 });
    }

    protected void DBCreated(Datastore ds)
    {
      ds.ExecScript(string.Format("Insert Into alcDBStatus (DBGID,DBVersion,DBCreated,DBApp) Values ('{0}','2.02',GetDate(),{1})", m_DBGID, (int)AppMode), null);
    }

    protected void AddFirstFolder(object txn)
    {
      var folderGID = Guid.NewGuid();
      Datastore.ExecScript(string.Format("Insert Into alcPMFolders (FLDRGID,FLDRTitle) Select '{0}', ProjTitle From alcPMProjects Where ProjGID = '{1}'", folderGID, ProjGID), txn);
      Datastore.ExecScript(string.Format("Insert Into alcTMTreesEx (ObjGID,ObjParentGID,ObjType,ObjPos) Values ('{0}','{1}','00FL',1)", folderGID, Guid.Empty), txn);
    }

    protected void BuildWBSTree()
    {
      Datastore.ExecScript("Insert Into alcTMTrees (ObjGID,ObjParentGID,ObjType,ObjPos) Select WPGID,ObjParentGID,ObjType,ObjPos From alcPMWP", null);
    }

    // Adds the alcTMTreesEx nodes that are missing: folders and drawings under folderGID, measurements under their drawing.
    protected void BuildFoldersDrawingsMsrmntsTree(Guid folderGID)
    {
      foreach (var nodes in new[] { "FLDRGID,'{0}','00FL',rowid From alcPMFolders", "DRNGGID,'{0}','00DR',rowid From alcPMDrawings", "MSRMNTGID,MSRMNTDRNGGID,'00MM',MSRMNTId From alcPMMeasurements" })
        Datastore.ExecScript(string.Format("Insert Into alcTMTreesEx (ObjGID,ObjParentGID,ObjType,ObjPos) Select " + nodes + " Where {1} not in (Select ObjGID From alcTMTreesEx)", folderGID, nodes.Split(',')[0]), null);
    }

    protected void UpdateMIDescr()
    {
      Datastore.ExecScript("Update alcPMMeasurementInstances Set MIDescr = (Select MSRMNTDescr From alcPMMeasurements Where MSRMNTGID = MIMSRMNTGID) Where (MIDescr is Null) or (MIDescr = '')", null);
    }

    // Each row's Qnt: the sum of its work package's measurement values.
    protected void UpdateWBSMeasurementQnts(DataTable table, object txn, string keyColumn)
    {
      foreach (DataRow row in table.Rows)
        row["Qnt"] = Datastore.CreateAndLoadDatatable("qnt", string.Format("Select sum(Value) From alcPMMeasurementWPs Where WPGID = '{0}'", row[keyColumn]), txn).Rows[0][0];
    }
  }
}
