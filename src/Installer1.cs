/*
 * Runs as an installer custom action that registers a web add-on in the CRM web site whose folder
 * is read from the registry, and removes it again on uninstall. Install rewrites web.config so
 * that system.web holds one httpModules entry and one httpHandlers entry for the add-on. It then
 * adds a toolbar button to _Resources\isv.config.xml unless one marked WinParams='RU' already
 * exists. Uninstall finds the same entries by the same name, path and WinParams keys, removes
 * them, and drops any section they leave empty. Each override calls the base installer first and
 * handles its own exceptions.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Installer
{
	/// <summary>
	/// RunInstaller(true) lets installer tooling discover and run this class during setup.
	/// </summary>
	[RunInstaller(true)]
	public class Installer1 : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Installer1()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Child components are released only on an explicit Dispose call, not on the finalizer
			// path.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion

		public override void Install(IDictionary savedState)
		{
			// The base work runs before the config edits. Because the catch below swallows errors,
			// a failed edit does not undo it.
			base.Install(savedState);
			try
			{
				// modify website's web.config
				string version = "1.0.0.26175";
				string webSitePath;
				// The key is opened read-only. If the key or the WebSitePath value is missing, the
				// exception lands in the catch and neither file is touched.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\MSCRM", false))
				{
					webSitePath = key.GetValue("WebSitePath").ToString();
				}
				string webConfigFilename = webSitePath + "\\web.config";
				if (File.Exists(webConfigFilename))
				{
					XmlDocument xmlConfig = new XmlDocument();
					// With no resolver, loading the file fetches no external DTDs or entities.
					xmlConfig.XmlResolver = null;
					xmlConfig.Load(webConfigFilename);
					XmlNode sectionGroupSystemWeb = xmlConfig.DocumentElement.SelectSingleNode("system.web");
					if (sectionGroupSystemWeb != null)
					{
						XmlNode sectionHttpModules = sectionGroupSystemWeb.SelectSingleNode("httpModules");
						if (sectionHttpModules == null)
						{
							sectionHttpModules = sectionGroupSystemWeb.AppendChild(xmlConfig.CreateElement("httpModules"));
						}
						XmlNode nodeAdd = sectionHttpModules.SelectSingleNode("add[@name='SyteroRecentlyUsed']");
						if (nodeAdd != null)
						{
							nodeAdd.ParentNode.RemoveChild(nodeAdd);
						}
						nodeAdd = sectionHttpModules.AppendChild(xmlConfig.CreateElement("add"));
						nodeAdd.Attributes.SetNamedItem(xmlConfig.CreateAttribute("name")).Value = "SyteroRecentlyUsed";
						// The type value is an assembly-qualified name whose Version part is
						// filled in from the version string.
						nodeAdd.Attributes.SetNamedItem(xmlConfig.CreateAttribute("type")).Value = string.Format("Sytero.AddOns.RecentlyUsed.PageHandler, Sytero.AddOns.RecentlyUsed, Version={0}, Culture=neutral, PublicKeyToken=62089d2a16487a5f", version);
						XmlNode sectionHttpHandlers = sectionGroupSystemWeb.SelectSingleNode("httpHandlers");
						if (sectionHttpHandlers == null)
						{
							sectionHttpHandlers = sectionGroupSystemWeb.AppendChild(xmlConfig.CreateElement("httpHandlers"));
						}
						XmlNode nodeAdd2 = sectionHttpHandlers.SelectSingleNode("add[@path='SyteroRecentlyUsed.aspx']");
						if (nodeAdd2 != null)
						{
							nodeAdd2.ParentNode.RemoveChild(nodeAdd2);
						}
						nodeAdd2 = sectionHttpHandlers.AppendChild(xmlConfig.CreateElement("add"));
						nodeAdd2.Attributes.SetNamedItem(xmlConfig.CreateAttribute("verb")).Value = "*";
						nodeAdd2.Attributes.SetNamedItem(xmlConfig.CreateAttribute("path")).Value = "SyteroRecentlyUsed.aspx";
						nodeAdd2.Attributes.SetNamedItem(xmlConfig.CreateAttribute("type")).Value = string.Format("Sytero.AddOns.RecentlyUsed.PageData, Sytero.AddOns.RecentlyUsed, Version={0}, Culture=neutral, PublicKeyToken=62089d2a16487a5f", version);
						// The save happens only inside the system.web branch. A web.config without
						// system.web is left unwritten.
						xmlConfig.Save(webConfigFilename);
					}
				}

				// modify website's isv.config.xml
				string isvConfigFilename = webSitePath + @"\_Resources\isv.config.xml";
				if (File.Exists(isvConfigFilename))
				{
					XmlDocument xmlConfig = new XmlDocument();
					xmlConfig.XmlResolver = null;
					xmlConfig.Load(isvConfigFilename);
					// Unlike the web.config entries, an existing button is left as it is, so a
					// rerun does not refresh its attributes.
					XmlNode nodeButton = xmlConfig.DocumentElement.SelectSingleNode("Root/ToolBar/Button[@WinParams='RU']");
					if (nodeButton == null)
					{
						XmlNode nodeRoot = xmlConfig.DocumentElement.SelectSingleNode("Root");
						if (nodeRoot == null)
						{
							nodeRoot = xmlConfig.DocumentElement.AppendChild(xmlConfig.CreateElement("Root"));
						}
						XmlNode nodeToolbar = nodeRoot.SelectSingleNode("ToolBar");
						if (nodeToolbar == null)
						{
							XmlNode nodeAreas = nodeRoot.SelectSingleNode("Areas");
							XmlNode nodeMenubar = nodeRoot.SelectSingleNode("MenuBar");
							// ToolBar is placed before Areas if that exists, else after MenuBar,
							// else at the end of Root. For example, a Root with MenuBar then Areas
							// gets MenuBar, ToolBar, Areas.
							if (nodeAreas != null)
							{
								nodeToolbar = nodeRoot.InsertBefore(xmlConfig.CreateElement("ToolBar"), nodeAreas);
							}
							else if (nodeMenubar != null)
							{
								nodeToolbar = nodeRoot.InsertAfter(xmlConfig.CreateElement("ToolBar"), nodeMenubar);
							}
							else
							{
								nodeToolbar = nodeRoot.AppendChild(xmlConfig.CreateElement("ToolBar"));
							}
						}
						// The new button always becomes the toolbar's first child.
						if (nodeToolbar.ChildNodes.Count > 0)
						{
							nodeButton = nodeToolbar.InsertBefore(xmlConfig.CreateElement("Button"), nodeToolbar.FirstChild);
						}
						else
						{
							nodeButton = nodeToolbar.AppendChild(xmlConfig.CreateElement("Button"));
						}
						nodeButton.Attributes.SetNamedItem(xmlConfig.CreateAttribute("Title")).Value = "Most Recently Used";
						nodeButton.Attributes.SetNamedItem(xmlConfig.CreateAttribute("ToolTip")).Value = "Most Recently Used";
						nodeButton.Attributes.SetNamedItem(xmlConfig.CreateAttribute("Icon")).Value = "SyteroRecentlyUsed.aspx?icon=1";
						nodeButton.Attributes.SetNamedItem(xmlConfig.CreateAttribute("JavaScript")).Value = "if (typeof(SyteroDisplayRecentlyUsed) == 'function') SyteroDisplayRecentlyUsed();";
						// WinParams='RU' is the marker that both Install and Uninstall use to find
						// this button.
						nodeButton.Attributes.SetNamedItem(xmlConfig.CreateAttribute("WinParams")).Value = "RU";
						nodeButton.Attributes.SetNamedItem(xmlConfig.CreateAttribute("Client")).Value = "Web";
						xmlConfig.Save(isvConfigFilename);
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are reported to the user and not rethrown, so setup continues with the
				// files possibly only partly edited.
				MessageBox.Show(ex.Message);
			}
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);
			try
			{
				// modify website's web.config
				string webSitePath;
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\MSCRM", false))
				{
					webSitePath = key.GetValue("WebSitePath").ToString();
				}
				string webConfigFilename = webSitePath + "\\web.config";
				if (File.Exists(webConfigFilename))
				{
					XmlDocument xmlConfig = new XmlDocument();
					xmlConfig.XmlResolver = null;
					xmlConfig.Load(webConfigFilename);
					// The flag stays false when neither entry is found, so an unchanged web.config
					// is not rewritten.
					bool saveConfig = false;
					XmlNode nodeAdd = xmlConfig.DocumentElement.SelectSingleNode("system.web/httpModules/add[@name='SyteroRecentlyUsed']");
					if (nodeAdd != null)
					{
						XmlNode sectionHttpModules = nodeAdd.ParentNode;
						sectionHttpModules.RemoveChild(nodeAdd);
						// A section is removed only once it has no child nodes left at all,
						// comments included.
						if (sectionHttpModules.ChildNodes.Count == 0)
						{
							sectionHttpModules.ParentNode.RemoveChild(sectionHttpModules);
						}
						saveConfig = true;
					}
					XmlNode nodeAdd2 = xmlConfig.DocumentElement.SelectSingleNode("system.web/httpHandlers/add[@path='SyteroRecentlyUsed.aspx']");
					if (nodeAdd2 != null)
					{
						XmlNode sectionHttpHandlers = nodeAdd2.ParentNode;
						sectionHttpHandlers.RemoveChild(nodeAdd2);
						if (sectionHttpHandlers.ChildNodes.Count == 0)
						{
							sectionHttpHandlers.ParentNode.RemoveChild(sectionHttpHandlers);
						}
						saveConfig = true;
					}
					if (saveConfig)
					{
						xmlConfig.Save(webConfigFilename);
					}
				}

				// modify website's isv.config.xml
				string isvConfigFilename = webSitePath + @"\_Resources\isv.config.xml";
				if (File.Exists(isvConfigFilename))
				{
					XmlDocument xmlConfig = new XmlDocument();
					xmlConfig.XmlResolver = null;
					xmlConfig.Load(isvConfigFilename);
					// Only the first button carrying the marker is removed.
					XmlNode nodeButton = xmlConfig.DocumentElement.SelectSingleNode("Root/ToolBar/Button[@WinParams='RU']");
					if (nodeButton != null)
					{
						XmlNode nodeToolbar = nodeButton.ParentNode;
						nodeToolbar.RemoveChild(nodeButton);
						if (nodeToolbar.ChildNodes.Count == 0)
						{
							// The toolbar is removed once the button was its last child, even if
							// the toolbar existed before Install ran.
							nodeToolbar.ParentNode.RemoveChild(nodeToolbar);
						}
						// This save happens only when a button was found and removed.
						xmlConfig.Save(isvConfigFilename);
					}
				}
			}
			catch (Exception ex)
			{
				// As in Install, failures are shown and swallowed, leaving whatever edits
				// succeeded in place.
				MessageBox.Show(ex.Message);
			}
		}

		public override void Commit(IDictionary savedState)
		{
			base.Commit(savedState);
		}

		/// <summary>
		/// Rollback only defers to the base class, so the config edits made by Install are not
		/// reverted here.
		/// </summary>
		public override void Rollback(IDictionary savedState)
		{
			base.Rollback(savedState);
		}
	}
}
