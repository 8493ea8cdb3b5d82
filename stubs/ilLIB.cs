// Stand-in for the maker's ILVSLib.ilLIB helpers (not here, not served by any registry): only what exnHost calls.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace ILVSLib
{
  public static class ilLIB
  {
    public static ApplicationGlobalObject ApplicationGlobalObject = new ApplicationGlobalObject();

    public static string LanguageTwoLetters => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    public static MemoryStream StreamFromFile(string fileName)
    {
      return new MemoryStream(File.ReadAllBytes(fileName));
    }

    public static void StreamToFile(MemoryStream ms, string fileName)
    {
      File.WriteAllBytes(fileName, ms.ToArray());
    }

    // a's rows, then b's matched by column name; addColumns adds b's columns that a lacks.
    public static DataTable MergeTables(DataTable a, DataTable b, bool addColumns)
    {
      var merged = a.Copy();
      foreach (DataColumn col in b.Columns)
        if (addColumns && !merged.Columns.Contains(col.ColumnName))
          merged.Columns.Add(col.ColumnName, col.DataType);
      foreach (DataRow row in b.Rows)
      {
        var newRow = merged.NewRow();
        foreach (DataColumn col in b.Columns)
          if (merged.Columns.Contains(col.ColumnName))
            newRow[col.ColumnName] = row[col];
        merged.Rows.Add(newRow);
      }
      return merged;
    }

    // Those columns (separated by ';') editable, the rest read-only.
    public static void SetColumnsToEditable(DataTable table, string columns)
    {
      foreach (DataColumn col in table.Columns)
        col.ReadOnly = Array.IndexOf(columns.Split(';'), col.ColumnName) < 0;
    }

    // "Should not happen".
    public static void ThrowExceptionSNH(string msg)
    {
      throw new InvalidOperationException(msg);
    }

    public static void MsgBox(string text)
    {
      MessageBox.Show(text);
    }

    public static void HandleExceptions(Exception ex, bool showMessage, bool log)
    {
      if (log)
        Console.Error.WriteLine(ex);
      if (showMessage)
        MsgBox(ex.Message);
    }
  }

  // Stand-in for the host application, which is not rebuilt: plain, only what lets the project upgrade run.
  public class ApplicationGlobalObject
  {
    public void DisableSplitDrawings()
    {
    }

    public void PassDataFromLayerToMeasurement(object dsSpec)
    {
    }

    public void SetDrawingsTypes(object dsSpec)
    {
    }
  }
}
