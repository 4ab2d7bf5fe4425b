using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Web;
using System.Xml;

namespace EvnoLix.Impl
{
	/// <summary>The dialogs' security settings and file-system access.</summary>
	public class EditorProvider
	{
		/// <summary>Name of the settings file in the client-files folder.</summary>
		public const string SecurityFileName = "Security.config";

		HttpContext context;

		public static EditorProvider CreateInstance(HttpContext context)
		{
			EditorProvider provider = new EditorProvider();
			provider.context = context;
			return provider;
		}

		/// <summary>
		/// Reads the settings file: each element under the document element sets the
		/// SecuritySetting field of the same name; lists are comma-separated.
		/// </summary>
		public SecuritySetting LoadSecurity()
		{
			SecuritySetting setting = new SecuritySetting();
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(context.Server.MapPath(EditorClientFiles.FilesAbsolutePath + "/" + SecurityFileName));
			foreach (XmlNode node in doc.DocumentElement.ChildNodes)
			{
				if (node.NodeType != XmlNodeType.Element)
					continue;
				FieldInfo field = typeof(SecuritySetting).GetField(node.Name);
				if (field == null)
					throw new XmlException("Unknown setting " + node.Name + " in " + SecurityFileName);
				string value = node.InnerText.Trim();
				if (field.FieldType == typeof(bool))
					field.SetValue(setting, bool.Parse(value));
				else if (field.FieldType == typeof(int))
					field.SetValue(setting, int.Parse(value));
				else if (field.FieldType == typeof(ArrayList))
				{
					ArrayList list = new ArrayList();
					foreach (string item in value.Split(','))
						if (item.Trim().Length > 0)
							list.Add(item.Trim());
					field.SetValue(setting, list);
				}
				else
					field.SetValue(setting, value);
			}
			return setting;
		}

		/// <summary>Whether the temporary folder (EvnoLixTempPath, else the system one) can be written.</summary>
		public bool AllowFileSystem
		{
			get
			{
				string dir = EditorClientFiles.GetEditorTempPath();
				if (dir.Length == 0)
					dir = Path.GetTempPath();
				return UploadHelpers.CheckWritePermission(dir);
			}
		}
	}
}
