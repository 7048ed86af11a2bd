/*
 * Describes the module the launcher starts, with its arguments and a closing flag. The description
 * is built from an UpdatePlan, or read from runmodule.xml in a folder and written back there with
 * Save. IsEqualWith lets callers tell whether a stored description differs from one built from a
 * new plan.
 */
using System;
using System.Xml;
using System.IO;

namespace FenvaVia
{
  class RunModuleInfo
  {
    public string Module { get; set; }
    public string Arguments { get; set; }
    public bool SupportStartupClosing { get; set; }

    public const string runModuleConfigFileName = "runmodule.xml";

    public static RunModuleInfo Create(UpdatePlan updatePlan)
    {
      return new RunModuleInfo { Module = updatePlan.ExecuteModule,
                                 Arguments = updatePlan.ExecuteModuleArguments,
                                 SupportStartupClosing = updatePlan.SupportStartupClosing };
    }

    /// <summary>
    /// Returns null when the file is absent or its root is not runModuleConfig. Unreadable XML
    /// returns null only when ignoreInvalidFormat is set and is rethrown otherwise. A missing or
    /// empty name attribute throws, and bool.Parse throws on text other than true or false.
    /// </summary>
    public static RunModuleInfo Load(string path, bool ignoreInvalidFormat = false)
    {
      string file = Path.Combine(path, runModuleConfigFileName);

      if (File.Exists(file))
      {
        XmlDocument doc = new XmlDocument();
        try
        {
          doc.Load(file);
        }
        catch
        {
          if (ignoreInvalidFormat)
            return null;
          throw;
        }

        if (doc.DocumentElement.Name == "runModuleConfig") //new style file format
        {
          RunModuleInfo runModule = new RunModuleInfo();
          
          // module
          XmlAttribute attr = doc.DocumentElement.Attributes["name"];
          if (attr == null || string.IsNullOrEmpty(attr.Value))
            throw new Exception("required attribute 'name' is missing for 'runModuleConfig' tag");
          runModule.Module = attr.Value;

          // supportStartupClosing
          attr = doc.DocumentElement.Attributes["supportStartupClosing"];
          if (attr != null)
            runModule.SupportStartupClosing = bool.Parse(attr.Value);

          // module arguments
          XmlNode childNode = doc.DocumentElement.SelectSingleNode("arguments");
          if (childNode != null)
            runModule.Arguments = childNode.InnerText;
          
          return runModule;
        }
      }

      return null;
    }

    /// <summary>
    /// Private, so instances come only from Create or Load.
    /// </summary>
    private RunModuleInfo()
    {
    }

    public void Save(string path)
    {
      string file = Path.Combine(path, runModuleConfigFileName);
      XmlDocument doc = new XmlDocument();
      doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));

      doc.AppendChild(doc.CreateElement("runModuleConfig"));
      doc.DocumentElement.Attributes.Append(doc.CreateAttribute("name")).Value = Module == null ? string.Empty : Module;
      // bool.ToString writes "True" or "False", which bool.Parse in Load reads back.
      doc.DocumentElement.Attributes.Append(doc.CreateAttribute("supportStartupClosing")).Value = SupportStartupClosing.ToString();
      if (!string.IsNullOrEmpty(Arguments))
        doc.DocumentElement.AppendChild(doc.CreateElement("arguments")).AppendChild(doc.CreateTextNode(Arguments));

      doc.Save(file);
    }

    /// <summary>
    /// A null argument counts as unequal. Strings are compared case-sensitively with
    /// string.Compare, under which two nulls are equal.
    /// </summary>
    public bool IsEqualWith(RunModuleInfo info)
    {
      if (info == null)
        return false;

      if (string.Compare(Module, info.Module) != 0)
        return false;

      if (string.Compare(Arguments, info.Arguments) != 0)
        return false;

      if (SupportStartupClosing != info.SupportStartupClosing)
        return false;

      return true;
    }
  }
}
