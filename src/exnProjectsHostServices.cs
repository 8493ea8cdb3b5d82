/*
 * Manages one project database at a time, a Compact SQL Server .sdf file whose path is held in
 * dsSpec.Filename. SelectProject takes a path, or asks for one with a file dialog, and checks that
 * the projects table can be read. It then calls InitProject, which runs the schema upgrades and
 * loads the single project row. Upgrades come in three groups: the Ver methods CheckDB calls
 * directly, the exnDBVer steps registered in SetDBUpdateInfo and run through DBUpdate, and the
 * dbUpdateV2 overrides. A static flag keeps CheckDB from acting outside InitProject.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using System.Windows.Forms;

namespace exnHost
{
  public class exnProjectsHostServices : HostServices.ProjectsService
  {
    protected override bool PerformCheckDBEx => false;

    public exnProjectsHostServices(DatastoreSpec dsSpec) : base(dsSpec)
    {
    }

    /// <summary>
    /// Opened once from dsSpec.Filename; SetupNewProject later repoints this same instance with
    /// SetConnectionString instead of replacing it.
    /// </summary>
    public override ILVSLib.Datastores.Datastore Datastore
    {
      get
      {
        if (this.m_Datastore == null)
          this.m_Datastore = ILVSLib.Datastores.Datastores.CreateDatastore(ILVSLib.Datastores.CompactSQLServerDatastore.PrepareConnectionString(this.dsSpec.Filename), ILVSLib.Datastores.ConnectionType.DCCompactSQLServer);
        return this.m_Datastore;
      }
    }

    protected override HostServices.ApplicationMode AppMode => HostServices.ApplicationMode.Standard;

    /// <summary>
    /// Returns true when some other drawing, DRNGGID excluded, has exactly this title among rows
    /// whose DRNGDrawingGID equals Guid.Empty.
    /// </summary>
    public override bool DrawingExistsInProject(string DRNGGID, string DRNGTitle)
    {
      string cmdText = "Select DRNGGID From alcPMDrawings Where (DRNGGID <> '{0}') and (DRNGTitle = N'{1}') and (DRNGDrawingGID = '{2}')";

      // Single quotes are doubled so the values fit inside the SQL literals, e.g. Site's Plan
      // becomes Site''s Plan; a null DRNGGID is treated as an empty string.
      var drngId = (DRNGGID ?? "").Replace("'", "''");
      var title = DRNGTitle.Replace("'", "''");

      var cmd = string.Format(cmdText, drngId, title, Guid.Empty);

      var tbl = Datastore.CreateAndLoadDatatable("Drawings", cmd);

      return tbl.Rows.Count > 0;
    }

    private string ParamsFileName() {
      return ilStandardLIB.AppDataFolder + "\\TemplateParams.xml";
      }

    /// <summary>
    /// Returns null when TemplateParams.xml has not yet been saved in the application data folder.
    /// </summary>
    public override System.IO.MemoryStream LoadTemplateParams() {
      if (!File.Exists(ParamsFileName()))
        return null;

      return ilLIB.StreamFromFile(ParamsFileName());
      }

    public override void SaveTemplateParams(MemoryStream ms) {
      ilLIB.StreamToFile(ms, ParamsFileName());
      }

    /// <summary>
    /// Produces one row per measurement-to-work-package link. Each row is a child of its work
    /// package (ObjParentGID = WPGID), has type '00MM', and gets a fresh NEWID as its own WPGID.
    /// ObjPos is m_MsrmntNoBase plus MSRMNTId, so with a base of 1000, measurement 7 sits at 1007,
    /// and Value becomes Qnt. Links whose WPGID is Guid.Empty are left out.
    /// </summary>
    public override DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null) {
      string cmd = "Select NEWID() as WPGID, cast(MSRMNTDescr as nvarchar(500)) as WPDescr, cast('' as nvarchar(10)) as WPUnit, cast('' as nvarchar(50)) as WPCode, cast (null as float) as WPPrice, WPGID as ObjParentGID, '00MM' as ObjType, (" + this.m_MsrmntNoBase + " + MSRMNTId) as ObjPos, Value as Qnt, alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0 as MeasurementVisible, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel From alcPMMeasurementWPs Inner Join alcPMMeasurements On alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID Where (WPGID <> '" + Guid.Empty.ToString() + "') ";

      // prms is taken as one measurement GID: the rows are filtered to it and returned without any
      // work-package rows.
      if (prms != null)
        cmd += string.Format(" and (alcPMMeasurements.MSRMNTGID = '{0}') ", (prms.ToString() ?? "").Replace("'", "''"));

      System.Data.DataTable measurements = Datastore.CreateAndLoadDatatable(HostServices.DataItem.msrmntstree.ToString(), cmd, txn);

      System.Data.DataTable swps;

      if (prms != null)
        swps = measurements;
      else {
        // Without a filter, every work package is loaded with its tree position from alcTMTrees
        // and a null Qnt. The table is passed to UpdateWBSMeasurementQnts keyed on WPGID before
        // the measurement rows are merged in.
        cmd = "Select alcPMWP.*,ObjParentGID,ObjType,ObjPos, cast(Null as float) as Qnt From alcPMWP Inner Join alcTMTrees On alcTMTrees.ObjGID = WPGID";
        System.Data.DataTable wps = Datastore.CreateAndLoadDatatable("wps", cmd, txn);

        this.UpdateWBSMeasurementQnts(wps, null, "WPGID");

        swps = ilLIB.MergeTables(wps, measurements, true);
        }

      // Both branches name the result msrmntstree and open MeasurementVisible, Qnt and WPDescr for
      // editing.
      swps.TableName = HostServices.DataItem.msrmntstree.ToString();
      ilLIB.SetColumnsToEditable(swps, "MeasurementVisible;Qnt;WPDescr");

      return swps;
      }

    public override object GetGroupParent(System.Data.DataTable dt)
    {
      return System.Guid.Empty;
    }

    public override bool AllowMoveLeft(System.Data.DataTable dt, object CurRowWPGID)
    {
      return true;
    }

    /// <summary>
    /// Schema checks run only here. The static m_DisableCheckingDB is lowered for CheckDB and
    /// CheckDBV2 and raised again in finally, even when an upgrade throws, so CheckDB calls from
    /// elsewhere stay no-ops.
    /// </summary>
    public override System.Guid InitProject(System.Guid operationId, System.Guid projGID)
    {
      try
      {
        m_DisableCheckingDB = false;
        CheckDB();
        this.CheckDBV2();
      }
      finally
      {
        m_DisableCheckingDB = true;
      }

      System.Data.DataTable prjRow = Datastore.CreateAndLoadDatatable(HostServices.DataItem.project.ToString(), "Select * From alcPMProjects");

      // A project file must hold exactly one alcPMProjects row; zero or several rows raise an
      // exception. Otherwise its ProjGID is parsed and set as the current project.
      if (prjRow.Rows.Count != 1)
        ilLIB.ThrowExceptionSNH("Project row not found");

      var prjGID = new System.Guid(prjRow.Rows[0]["ProjGID"].ToString());

      SetProjGID(prjGID);

      return prjGID;
    }

    /// <summary>
    /// Any failure to read alcPMProjects is shown to the user with the WrongProjectDB text and the
    /// exception message, and reported as false.
    /// </summary>
    private bool IsValid()
    {
      try
      {
        Datastore.CreateAndLoadDatatable("temp", "Select * From alcPMProjects");
      }
      catch (Exception e)
      {
        ilLIB.MsgBox(ilStandardLIB.RsrcMngr.GetStrRsrc("WrongProjectDB") + "\n\r" + e.Message);
        return false;
      }

      return true;
    }

    /// <summary>
    /// A non-empty projSpec is used as the file path without a dialog. Returns Guid.Empty when the
    /// dialog is cancelled or the file fails IsValid; otherwise returns the GID that InitProject
    /// loaded.
    /// </summary>
    public override System.Guid SelectProject(System.Guid operationId, string projSpec = null)
    {
      if (!String.IsNullOrEmpty(projSpec))
        dsSpec.Filename = projSpec;
      else
      {
        OpenFileDialog dlg = new OpenFileDialog
        {
          Filter = $"SDF {ilStandardLIB.RsrcMngr.rsrcGetMessage("Files")} (*.SDF)|*.SDF|{ilStandardLIB.RsrcMngr.rsrcGetMessage("AllFiles")} (*.*)|*.*"
        };

        if (dlg.ShowDialog() != DialogResult.OK)
          return System.Guid.Empty;

        this.dsSpec.Filename = dlg.FileName;
        }

      if (!IsValid())
        return Guid.Empty;

      this.InitProject(operationId, System.Guid.Empty);

      return new System.Guid(ProjGID);
    }

    private System.Resources.ResourceManager RsrcManager { get { return new System.Resources.ResourceManager("exnHost.exnResources", System.Reflection.Assembly.GetExecutingAssembly()); } }

    protected override string DBScript => (string)RsrcManager.GetObject(HostServices.ProjectsService.ProjectsDB);

    /// <summary>
    /// With a non-empty fname, any file at that path is deleted, a fresh database is built there
    /// from the ProjectsDB script, and DBCreated is called. With a non-empty projGID, the project
    /// row and its first folder are added inside txn; code and title get quotes doubled and null
    /// becomes empty. Passing "" or Guid.Empty skips the matching part.
    /// </summary>
    public override bool SetupNewProject(System.Guid projGID, string fname, string code, string title, object txn)
    {
      try
      {
        if (fname != "")
        {
          dsSpec.Filename = fname;

          if (System.IO.File.Exists(dsSpec.Filename))
            System.IO.File.Delete(dsSpec.Filename);

          Datastore.SetConnectionString(ILVSLib.Datastores.CompactSQLServerDatastore.PrepareConnectionString(dsSpec.Filename));
          Datastore.ClearSchemaTables();
          Datastore.CreateDB();
          Datastore.ExecMultipleScripts(DBScript);
          this.DBCreated(Datastore);
          }

        if (projGID != System.Guid.Empty)
        {
          this.SetProjGID(projGID);
          this.Datastore.ExecScript("Insert Into alcPMProjects (ProjGID,ProjCode,ProjTitle,ProjType) Values ('" + ProjGID + "','" + (code ?? "").Replace("'", "''") + "','" + (title ?? "").Replace("'", "''") + "',0)", null, "", txn);
          this.AddFirstFolder(txn);
          }
      }
      catch (Exception ex)
      {
        // On any failure the file at dsSpec.Filename is deleted if present, errors from that
        // delete are ignored, and the original exception goes to HandleExceptions before false is
        // returned.
        try
        {
          if (System.IO.File.Exists(dsSpec.Filename))
            System.IO.File.Delete(dsSpec.Filename);
        }
        catch
        {
          ;
        }

        ilLIB.HandleExceptions (ex, true, true);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Changes no schema: when drawings lack DRNGDrawingGID, the application global object is told
    /// to disable split drawings.
    /// </summary>
    private void Ver10To11 ()
    {
      if (Datastore.ColumnExists ("alcPMDrawings", "DRNGDrawingGID"))
        return;

      ilLIB.ApplicationGlobalObject.DisableSplitDrawings ();
    }

    /// <summary>
    /// The bool Ver methods return false when their guard column or table is already present and
    /// true after changing the schema; CheckDB does not use the result.
    /// </summary>
    private bool Ver11To12 ()
    {
      if (Datastore.ColumnExists ("alcPMMeasurements", "MSRMNTDrngUnit"))
        return false;

      Datastore.ExecScript ("Alter Table alcPMMeasurements Add MSRMNTDrngUnit [nvarchar](20)", (object)null);
      Datastore.ExecScript ("Alter Table alcPMMeasurements Add MSRMNTCount [float]", (object)null);
      Datastore.ExecScript ("Alter Table alcPMMeasurements Add MSRMNTLength [float]", (object)null);
      Datastore.ExecScript ("Alter Table alcPMMeasurements Add MSRMNTArea [float]", (object)null);
      Datastore.ExecScript ("Alter Table alcPMMeasurements Add MSRMNTVolume [float]", (object)null);
      return true;
    }

    /// <summary>
    /// Adds a project GID to measurement links and work packages, filled with the GID of the first
    /// alcPMProjects row, so such a row must exist. Columns are added NOT NULL with a Guid.Empty
    /// default so existing rows accept them before the update. Old key constraints are dropped
    /// before the ProjectsDB script's versions are added under the same names.
    /// </summary>
    private bool Ver12To13 ()
    {
      if (Datastore.ColumnExists ("alcPMMeasurementWPs", "ProjGID"))
        return false;

      DataTable prjRow = Datastore.CreateAndLoadDatatable ("temp", "Select ProjGID From alcPMProjects");
      string    prjGID = prjRow.Rows[0]["ProjGID"].ToString();
      Datastore.ExecScript (string.Format ("Alter Table alcPMMeasurementWPs Add [ProjGID] [uniqueidentifier]  NOT NULL DEFAULT '{0}'", (object) System.Guid.Empty), (object) null);
      Datastore.ExecScript (string.Format ("Update alcPMMeasurementWPs Set ProjGID = '{0}'", (object) prjGID), (object) null);
      Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "ALTERTABLE[alcPMMeasurementWPs]ADDCONSTRAINT[alcPMMeasurementWPs_I00]PRIMARYKEY", "GO"), (object) null);
      Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "ALTERTABLE[alcPMMeasurementWPs]ADDCONSTRAINT[alcPMMeasurementWPs_I01]UNIQUE", "GO"), (object) null);
      Datastore.ExecScript (string.Format ("Alter Table alcPMWP Add [WPProjGID] [uniqueidentifier]  NOT NULL DEFAULT '{0}'", (object) System.Guid.Empty), (object) null);
      Datastore.ExecScript (string.Format ("Update alcPMWP Set WPProjGID = '{0}'", (object) prjGID), (object) null);
      Datastore.ExecScript ("ALTER TABLE [alcPMWP] DROP CONSTRAINT [alcPMWP_I00]", (object) null);
      Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "ALTERTABLE[alcPMWP]ADDCONSTRAINT[alcPMWP_I00]PRIMARYKEY", "GO"), (object) null);
      Datastore.ExecScript ("ALTER TABLE [alcPMMeasurements] DROP CONSTRAINT [alcPMMeasurements_I00]", (object) null);
      Datastore.ExecScript ("ALTER TABLE [alcPMMeasurements] DROP CONSTRAINT [alcPMMeasurements_I01]", (object) null);
      Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "ALTERTABLE[alcPMMeasurements]ADDCONSTRAINT[alcPMMeasurements_I00]PRIMARYKEY", "GO"), (object) null);
      Datastore.ExecScript ("ALTER TABLE [alcPMMeasurementCategs] DROP CONSTRAINT [alcPMMeasurementCategs_I00]", (object) null);
      Datastore.ExecScript ("ALTER TABLE [alcPMMeasurementCategs] DROP CONSTRAINT [alcPMMeasurementCategs_I01]", (object) null);
      Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "ALTERTABLE[alcPMMeasurementCategs]ADDCONSTRAINT[alcPMMeasurementCategs_I00]PRIMARYKEY", "GO"), (object) null);
      Datastore.ExecScript ("ALTER TABLE [alcPMDrawings] DROP CONSTRAINT [alcPMDrawings_I00]", (object) null);
      Datastore.ExecScript ("ALTER TABLE [alcPMDrawings] DROP CONSTRAINT [alcPMDrawings_I01]", (object) null);
      Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "ALTERTABLE[alcPMDrawings]ADDCONSTRAINT[alcPMDrawings_I00]PRIMARYKEY", "GO"), (object) null);
      return true;
    }

    /// <summary>
    /// Adds the measurement instance and figure analysis tables plus several measurement columns.
    /// PassDataFromLayerToMeasurement gets the datastore spec after MSRMNTUpdateDateTime is ensured
    /// and schema tables are cleared, and before MSRMNTLRGID is dropped, so it runs while that
    /// column still exists.
    /// </summary>
    private bool Ver13To14 ()
    {
      if (Datastore.TableExists ("alcPMMeasurementInstances"))
        return false;

      Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "CREATETABLE[alcPMMeasurementInstances]", "GO"), (object) null);
      Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "CREATETABLE[alcPMMeasurementFigureAnalysis]", "GO"), (object) null);
      Datastore.ExecScript ("Alter Table alcPMMeasurements Add [MSRMNTParamsDef] [ntext]", (object) null);
      Datastore.ExecScript ("Alter Table alcPMMeasurements Add [MSRMNTCoef] [float]", (object) null);
      Datastore.ExecScript ("Alter Table alcPMMeasurements Add [MSRMNTAnalysisInTriangles] [smallint]", (object) null);
      Datastore.ExecScript ("Alter Table alcPMMeasurements Add [MSRMNTCustomMeasurementGID] [uniqueidentifier] NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'", (object) null);

      if (!Datastore.ColumnExists ("alcPMMeasurements", "MSRMNTUpdateDateTime"))
      {
        Datastore.ExecScript ("Alter Table alcPMMeasurements Add [MSRMNTUpdateDateTime] [Datetime]", (object) null);
        Datastore.ClearSchemaTables ();
      }

      ilLIB.ApplicationGlobalObject.PassDataFromLayerToMeasurement (this.dsSpec);
      Datastore.ExecScript ("Alter Table alcPMMeasurements Drop Column MSRMNTLRGID", (object) null);
      Datastore.ClearSchemaTables ();
      return true;
    }

    /// <summary>
    /// MSRMNTId is an identity column starting at 1; LoadWBSMeasurementsTree adds it to
    /// m_MsrmntNoBase to get ObjPos.
    /// </summary>
    private bool Ver14To15 ()
    {
      if (Datastore.ColumnExists ("alcPMMeasurements", "MSRMNTId"))
        return false;

      Datastore.ExecScript (@"Alter Table alcPMMeasurements Add [MSRMNTId] [int] IDENTITY(1,1) NOT NULL", (object) null);
      return true;
    }

    private bool Ver15To16 ()
    {
      if (Datastore.ColumnExists ("alcPMMeasurementInstances", "MIParamsUsed"))
        return false;

      Datastore.ExecScript ("Alter Table alcPMMeasurementInstances Add [MIParamsUsed] [ntext]", (object) null);
      return true;
    }

    /// <summary>
    /// Unlike most exnDBVer steps, this one has no existence check. It creates alcDBStatus and
    /// inserts the row for m_DBGID with an empty DBVersion and the server's current date.
    /// </summary>
    private void exnDBVer1_000To1_001 ()
    {
      Datastore.ExecScript (Datastore.GetScriptPart (DBScript, "CREATETABLE[alcDBStatus]", "GO"), (object) null);
      Datastore.ExecScript (string.Format ("Insert Into alcDBStatus (DBGID,DBVersion,DBCreated) Values ('{0}','',GetDate())", (object) m_DBGID), (object) null);
    }

    /// <summary>
    /// Drops MIFormula and MIWPValue together, keyed on MIFormula alone.
    /// </summary>
    private void exnDBVer1_001To1_002 ()
    {
      if (!Datastore.ColumnExists ("alcPMMeasurementInstances", "MIFormula"))
        return;

      Datastore.ExecScript ("Alter Table alcPMMeasurementInstances Drop Column MIFormula", (object) null);
      Datastore.ExecScript ("Alter Table alcPMMeasurementInstances Drop Column MIWPValue", (object) null);
      Datastore.ClearSchemaTables ();
    }

    protected void exnDBVer1_002To1_003 ()
    {
      if (Datastore.ColumnExists ("alcPMMeasurementInstances", "MIDescr"))
        return;

      Datastore.ExecScript ("Alter Table alcPMMeasurementInstances Add [MIDescr] [nvarchar](100)", (object) null);
      Datastore.ClearSchemaTables ();
    }

    protected void exnDBVer1_003To1_004 ()
    {
      UpdateMIDescr ();
    }

    /// <summary>
    /// MSRMNTUpdateDateTime may already have been added by Ver13To14, hence its own check; WPCode
    /// is checked separately and ends the step when present.
    /// </summary>
    protected void exnDBVer1_004To1_005 ()
    {
      if (!Datastore.ColumnExists ("alcPMMeasurements", "MSRMNTUpdateDateTime"))
      {
        Datastore.ExecScript ("Alter Table alcPMMeasurements Add [MSRMNTUpdateDateTime] [Datetime]", (object) null);
        Datastore.ClearSchemaTables ();
      }

      if (Datastore.ColumnExists ("alcPMWP", "WPCode"))
        return;

      Datastore.ExecScript ("Alter Table alcPMWP Add [WPCode] [nvarchar](50)", (object) null);
      Datastore.ClearSchemaTables ();
    }

    protected void exnDBVer1_005To1_006 ()
    {
      if (Datastore.TableExists ("alcPMMeasurementInstancesWPs"))
        return;

      this.Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "CREATETABLE[alcPMMeasurementInstancesWPs]", "GO"), (object) null);
      this.Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "ALTERTABLE[alcPMMeasurementInstancesWPs]ADDCONSTRAINT[alcPMMeasurementInstancesWPs_I01]", "GO"), (object) null);
    }

    protected void exnDBVer1_006To1_007 ()
    {
      if (Datastore.ColumnExists ("alcPMDrawings", "DRNGType"))
        return;

      Datastore.ExecScript("Alter Table alcPMDrawings Add [DRNGImportParams] [image]", (object)null);
      Datastore.ExecScript("Alter Table alcPMDrawings Add [DRNGAddedDate] [Datetime]", (object)null);
      Datastore.ExecScript("Alter Table alcPMDrawings Add [DRNGType] [int]", (object)null);
      // SetDrawingsTypes gets the datastore spec only after the three drawing columns exist.
      ilLIB.ApplicationGlobalObject.SetDrawingsTypes (this.dsSpec);
      Datastore.ClearSchemaTables();
    }

    /// <summary>
    /// For type 0 measurements, the value held in MSRMNTCoef moves to MSRMNTNonDrngValue and the
    /// coefficient is reset to 1. The copy must come before the reset, e.g. a coefficient of 2.5
    /// ends as value 2.5 and coefficient 1. All measurement links get ConvertToWPUnit 0.
    /// </summary>
    protected void exnDBVer1_007To1_008 ()
    {
      if (Datastore.ColumnExists ("alcPMMeasurements", "MSRMNTNonDrngValue"))
        return;

      Datastore.ExecScript ("Alter Table alcPMMeasurements Add [MSRMNTNonDrngValue] [float]", (object) null);
      Datastore.ExecScript ("Update alcPMMeasurements Set MSRMNTNonDrngValue = MSRMNTCoef Where MsrmntType = 0", (object) null);
      Datastore.ExecScript ("Update alcPMMeasurements Set MSRMNTCoef = 1 Where MsrmntType = 0", (object) null);
      Datastore.ExecScript ("Alter Table alcPMMeasurementWPs Add [ConvertToWPUnit] [smallint]", (object) null);
      Datastore.ExecScript ("Update alcPMMeasurementWPs Set ConvertToWPUnit = 0", (object) null);
      Datastore.ClearSchemaTables ();
    }

    /// <summary>
    /// When alcRTInfo lacks RTProjGID it is dropped and recreated from the script, so its existing
    /// rows are not kept.
    /// </summary>
    protected void exnDBVer1_008To1_009 ()
    {
      if (Datastore.ColumnExists ("alcRTInfo", "RTProjGID"))
        return;

      Datastore.ExecScript ("Drop Table alcRTInfo", (object) null);
      Datastore.ExecScript (Datastore.GetScriptPart (DBScript, "CREATETABLE[alcRTInfo]", "GO"), (object) null);
      Datastore.ClearSchemaTables ();
    }

    /// <summary>
    /// Renames units LF to ft and SF to sq ft; no guard is needed because a second run finds
    /// nothing left to change.
    /// </summary>
    protected void exnDBVer1_009To1_010 ()
    {
      Datastore.ExecScript ("Update alcPMMeasurements Set MSRMNTUnit = 'ft' Where MSRMNTUnit = 'LF'", (object) null);
      Datastore.ExecScript ("Update alcPMMeasurements Set MSRMNTUnit = 'sq ft' Where MSRMNTUnit = 'SF'", (object) null);
    }

    /// <summary>
    /// DBVersions and exnDBUpdateMethods have the same length (ten) and matching order: the step at
    /// each index is the one named for the version at that index, e.g. index 0 pairs "1.001" with
    /// exnDBVer1_000To1_001. A new step needs an entry appended to both arrays.
    /// </summary>
    protected override void SetDBUpdateInfo ()
    {
      DBVersions             = new string[] {"1.001", "1.002", "1.003", "1.004", "1.005", "1.006", "1.007", "1.008", "1.009", "1.010"};
      exnDBUpdateMethods     = new HostServices.Service.exnDBUpdate[] {
        new HostServices.Service.exnDBUpdate (exnDBVer1_000To1_001)
        , new HostServices.Service.exnDBUpdate (exnDBVer1_001To1_002)
        , new HostServices.Service.exnDBUpdate (exnDBVer1_002To1_003)
        , new HostServices.Service.exnDBUpdate (exnDBVer1_003To1_004)
        , new HostServices.Service.exnDBUpdate (exnDBVer1_004To1_005)
        , new HostServices.Service.exnDBUpdate (exnDBVer1_005To1_006)
        , new HostServices.Service.exnDBUpdate (exnDBVer1_006To1_007)
        , new HostServices.Service.exnDBUpdate (exnDBVer1_007To1_008)
        , new HostServices.Service.exnDBUpdate (exnDBVer1_008To1_009)
        , new HostServices.Service.exnDBUpdate (exnDBVer1_009To1_010)
        };
    }

    /// <summary>
    /// Returns at once outside InitProject (static flag) or while a check is already running.
    /// Otherwise the Ver steps run oldest first, then DBUpdate, and schema tables are cleared when
    /// DBUpdate returns true. CheckingDB is reset in finally, even after an exception.
    /// </summary>
    protected override void CheckDB()
    {
      if (m_DisableCheckingDB)
        return;

      if (CheckingDB)
        return;
      try
      {
        CheckingDB = true;
        Ver10To11();
        Ver11To12();
        Ver12To13();
        Ver13To14();
        Ver14To15();
        Ver15To16();

        if (DBUpdate ())
          Datastore.ClearSchemaTables ();
      }
      finally
      {
        CheckingDB = false;
      }
    }

    /// <summary>
    /// The DBLogVersion check covers only the first batch: status columns, alcTMTrees,
    /// BuildWBSTree, dropping the tree columns from alcPMWP, new drawing and measurement columns,
    /// and the folder tables. BuildWBSTree runs after alcTMTrees exists and before ObjParentGID,
    /// ObjType, ObjPos and LnNo leave alcPMWP. LoadWBSMeasurementsTree reads those values from
    /// alcTMTrees.
    /// </summary>
    protected override void dbUpdateV2_00_01 () {
      if (!Datastore.ColumnExists ("alcDBStatus", "DBLogVersion")) {
        Datastore.ExecScript ("Alter Table alcDBStatus Add [DBLogVersion] [uniqueidentifier] NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'", (object) null);
        Datastore.ExecScript ("Alter Table alcDBStatus Add [DBApp] [int]",                                                                            (object) null);

        Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "CREATETABLE[alcTMTrees]", "GO"), (object) null);
        BuildWBSTree ();
        Datastore.ExecScript ("Alter Table alcPMWP Drop Column ObjParentGID", (object) null);
        Datastore.ExecScript ("Alter Table alcPMWP Drop Column ObjType", (object) null);
        Datastore.ExecScript ("Alter Table alcPMWP Drop Column ObjPos", (object) null);
        Datastore.ExecScript ("Alter Table alcPMWP Drop Column LnNo", (object) null);
        Datastore.ExecScript("Alter Table alcPMDrawings Add [DRNGOperationMode] [int] NOT NULL DEFAULT 0", (object) null);
        // Drawings with a DRNGDrawingGID other than Guid.Empty get operation mode 1; all others
        // keep the default 0.
        Datastore.ExecScript("Update alcPMDrawings Set DRNGOperationMode = 1 Where DRNGDrawingGID <> '00000000-0000-0000-0000-000000000000'", (object) null);
        Datastore.ExecScript("Alter Table alcPMMeasurements Add [MSRMNTStrcrlElmntLibId] [uniqueidentifier] NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'", (object)null);

        Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "CREATETABLE[alcPMFolders]", "GO"), (object) null);

        Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcTMTreesEx]", "GO"), null);
      }

      // These statements sit outside the check and run on every call of this step.
      BuildFoldersDrawingsMsrmntsTree (Guid.Empty);
      Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcPMMsrmntParams]", "GO"), null);
      Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcPMMsrmntFormulae]", "GO"), null);
      Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcPMMsrmntRebarElements]", "GO"), null);
      Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "CREATEINDEX[alcPMMsrmntRebarElements_I01]ON[alcPMMsrmntRebarElements]", "GO"), (object) null);
    }

    /// <summary>
    /// Any exception from creating the index again is swallowed, so this step never throws.
    /// </summary>
    protected override void dbUpdateV2_01_02 () {
      try
      {
        Datastore.ExecScript (Datastore.GetScriptPart (this.DBScript, "CREATEINDEX[alcPMMsrmntRebarElements_I01]ON[alcPMMsrmntRebarElements]", "GO"), (object) null);
      }
      catch {}
      }

    /// <summary>
    /// Static, so it is shared by all instances and starts true; only InitProject lowers it, and
    /// only for the span of its schema checks.
    /// </summary>
    private static bool m_DisableCheckingDB = true;
  }
}
