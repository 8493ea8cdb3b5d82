// Stand-in for the maker's ILStandardLIB (not here, not served by any registry): only what exnHost calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace ILStandardLIB
{
  public static class ilStandardLIB
  {
    // Ends with a separator: exnHost appends "\\name", which on Linux stays part of the file's name in this folder.
    public static string AppDataFolder { get; set; } = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "exnHost")).FullName + Path.DirectorySeparatorChar;

    public static readonly StringResources RsrcMngr = new StringResources();
  }

  public class StringResources
  {
    private readonly Dictionary<string, string> m_Strings = new Dictionary<string, string>
    {
      ["WrongProjectDB"] = "The file is not a project database.",
      ["Files"] = "Files",
      ["AllFiles"] = "All files",
    };

    public string GetStrRsrc(string key)
    {
      return m_Strings[key];
    }

    public string rsrcGetMessage(string key)
    {
      return m_Strings[key];
    }
  }
}
