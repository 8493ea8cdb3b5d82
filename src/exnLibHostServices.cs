/*
 * Serves the shared measurement library from a Compact SQL Server file named exnLIB.sdf in the
 * application data folder. The Datastore property opens that file on first use. If the file is not
 * on disk yet, it also builds the database from the LibraryDB script in the exnResources resources
 * and loads default data. CheckDB brings an existing file up to date with a fixed chain of upgrade
 * steps run in order. Each step first checks for a table or column it would add or remove and
 * returns early when that work is done, so the chain can run on every check.
 */
using System;
using System.Collections.Generic;
using ILStandardLIB;
using ILVSLib;

namespace exnHost
{
    public class exnLibHostServices : HostServices.LibraryService
    {
        public exnLibHostServices(HostServices.DatastoreSpec dsSpec) : base(dsSpec)
        {
        }

        public override ILVSLib.Datastores.Datastore Datastore
        {
            get
            {
                // m_Datastore is assigned before PrepareLibFile runs because PrepareLibFile reads
                // Datastore again; with the field still null, the getter would call itself without
                // end.
                if (this.m_Datastore == null)
                {
                    this.m_Datastore = ILVSLib.Datastores.Datastores.CreateDatastore(ILVSLib.Datastores.CompactSQLServerDatastore.PrepareConnectionString(this.LibFileName), ILVSLib.Datastores.ConnectionType.DCCompactSQLServer);
                    this.PrepareLibFile();
                }
                return this.m_Datastore;
            }
        }

        /// <summary>
        /// Each read builds a new ResourceManager over this assembly's exnHost.exnResources;
        /// DBScript reads the library script through it.
        /// </summary>
        private System.Resources.ResourceManager RsrcManager { get { return new System.Resources.ResourceManager("exnHost.exnResources", System.Reflection.Assembly.GetExecutingAssembly()); } }

        protected override string DBScript
        {
            get { return (string)RsrcManager.GetObject(HostServices.LibraryService.LibraryDB); }
        }
        /// <summary>
        /// Splits the single MPDescr column into MPDescrEL and MPDescrEN and tags every measurement
        /// with the current two-letter language. Existing text is copied into the column for the
        /// upper-cased language before MPDescr is dropped, e.g. language "en" fills MPDescrEN.
        /// </summary>
        private void Ver000To001()
        {
            if (Datastore.ColumnExists("alcLIBMeasurements", "MSRMNTLocal"))
            {
                return;
            }
            Datastore.ExecScript("Alter Table alcLIBMeasurements Add MSRMNTLocal [nvarchar](2)", null);
            Datastore.ExecScript("Alter Table alcLIBMeasurementsParams Add MPDescrEL [nvarchar](100)", null);
            Datastore.ExecScript("Alter Table alcLIBMeasurementsParams Add MPDescrEN [nvarchar](100)", null);
            Datastore.ExecScript(String.Format("Update alcLIBMeasurements Set MSRMNTLocal = '{0}'", ilLIB.LanguageTwoLetters), null);
            Datastore.ExecScript(String.Format("Update alcLIBMeasurementsParams Set MPDescr{0} = MPDescr", ilLIB.LanguageTwoLetters.ToUpper()), null);
            Datastore.ExecScript("Alter Table alcLIBMeasurementsParams Drop Column MPDescr", null);
        }
        /// <summary>
        /// Rebuilds MPDescr from the per-language columns, the reverse of Ver000To001, and returns
        /// at once when MPDescr is already present.
        /// </summary>
        private void Ver007To008()
        {
            if (Datastore.ColumnExists("alcLIBMeasurementsParams", "MPDescr"))
            {
                return;
            }

            var lng = ilLIB.LanguageTwoLetters.ToUpper();

            // Falls back to EN when there is no description column for the current language, e.g.
            // "DE" has none, so lng becomes "EN".
            if (!Datastore.ColumnExists("alcLIBMeasurementsParams", "MPDescr" + lng))
            {
                lng = "EN";
            }

            Datastore.ExecScript("Alter Table alcLIBMeasurementsParams Add MPDescr [nvarchar](100)", null);
            Datastore.ExecScript(String.Format("Update alcLIBMeasurementsParams Set MPDescr = MPDescr{0}", lng), null);
            // For languages other than TR and EN, the English text is appended in brackets: local
            // text "X" with English "Wall" becomes "X (Wall)". Rows with no English text keep the
            // local text alone.
            if (lng!="TR" && lng!="EN")
            {
                Datastore.ExecScript(String.Format("Update alcLIBMeasurementsParams Set MPDescr = MPDescr + ' (' + MPDescrEN + ')' " +
                "Where (MPDescrEN is not Null) and (MPDescrEN <> '')"), null);
            }
            // Only measurements whose MSRMNTLocal equals the lower-cased lng become visible; after
            // the EN fallback that means only "en" rows.
            Datastore.ExecScript("Alter Table alcLIBMeasurements Add [MSRMNTIsVisible] [int]", null);
            Datastore.ExecScript("Update alcLIBMeasurements Set MSRMNTIsVisible = 0", null);
            Datastore.ExecScript(String.Format("Update alcLIBMeasurements Set MSRMNTIsVisible = 1 Where MSRMNTLocal = '{0}'", lng.ToLower()), null);
        }

        private void Ver008To009()
        {
            if (Datastore.TableExists("alcLIBUnitAliases"))
            {
                return;
            }

            // The marker and "GO" pick this table's CREATE statement out of the full library
            // script; default rows are then loaded for UnitAliases alone.
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcLIBUnitAliases]", "GO"), null);
            base.LoadDefaultData(new HashSet<HostServices.DBTbl> { HostServices.DBTbl.UnitAliases });
        }
        private void Ver009To010()
        {
            if (Datastore.ColumnExists("alcLIBUnitAliases", "UnitAlias"))
            {
                return;
            }

            Datastore.ExecScript("Alter Table alcLIBUnitAliases Add UnitAlias [nvarchar](10)", null);
        }

        private void Ver010To011()
        {
            if (Datastore.TableExists("alcLIBShapes"))
            {
                return;
            }

            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcLIBShapes]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcLIBShapeParams]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATEINDEX[alcLIBShapeParams_I01]ON[alcLIBShapeParams]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcLIBShapeFormulae]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATEUNIQUEINDEX[alcLIBShapeFormulae_I01]ON[alcLIBShapeFormulae]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcLIBStrctrlElmnts]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcLIBRebarTypes]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcLIBShapesInStrctrlElmnts]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATEUNIQUEINDEX[alcLIBShapesInStrctrlElmnts_I01]ON[alcLIBShapesInStrctrlElmnts]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcLIBRebarSizes]", "GO"), null);
        }

        private void Ver011To012()
        {
            if (Datastore.TableExists("alcLIBDocSpecs"))
            {
                return;
            }

            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[alcLIBDocSpecs]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATEUNIQUEINDEX[alcLIBDocSpecs_I01]ON[alcLIBDocSpecs]", "GO"), null);
        }

        /// <summary>
        /// Steps run oldest first because later ones expect the schema the earlier ones leave, e.g.
        /// Ver009To010 adds a column to the table Ver008To009 creates. Schema tables are cleared
        /// once, after all changes.
        /// </summary>
        protected override void CheckDB()
        {
            Ver000To001();
            Ver007To008();
            Ver008To009();
            Ver009To010();
            Ver010To011();
            Ver011To012();

            Datastore.ClearSchemaTables();
        }
        private string LibFileName => ILStandardLIB.ilStandardLIB.AppDataFolder + "\\exnLIB.sdf";

        /// <summary>
        /// Does nothing when exnLIB.sdf already exists; otherwise creates the database, runs the
        /// whole library script, and loads default data with a null table set, unlike Ver008To009.
        /// </summary>
        private void PrepareLibFile()
        {
            if (System.IO.File.Exists(LibFileName))
            {
                return;
            }

            Datastore.ClearSchemaTables();
            Datastore.CreateDB();
            Datastore.ExecMultipleScripts(DBScript, null);
            base.LoadDefaultData(null);
        }
    }
}
