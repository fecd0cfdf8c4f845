/*
 * Tests Installer1 against a throwaway site folder. Each test gets a random temp directory with a
 * _Resources subfolder, and the MSCRM WebSitePath registry value under LocalMachine is pointed at
 * it. The test writes web.config and isv.config.xml fixtures, runs Install or Uninstall through
 * Run, then checks the resulting XML with XPath. Dispose deletes the folder afterwards.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using System.Windows.Forms;
using Xunit;

namespace Installer.Tests
{
	// One class, so the tests that set the process-wide registry value run one at a time.
	public class Installer1Tests : IDisposable
	{
		/// <summary>
		/// These XPath expressions are evaluated against the document element that Load returns, so
		/// they leave out the configuration root and pick each added entry by its identifying
		/// attribute.
		/// </summary>
		private const string Module = "system.web/httpModules/add[@name='SyteroRecentlyUsed']";
		private const string Handler = "system.web/httpHandlers/add[@path='SyteroRecentlyUsed.aspx']";
		private const string Button = "Root/ToolBar/Button[@WinParams='RU']";
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own random folder.
		/// </summary>
		private readonly string site = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly string webConfig;
		private readonly string isvConfig;

		public Installer1Tests()
		{
			Directory.CreateDirectory(Path.Combine(site, "_Resources"));
			webConfig = Path.Combine(site, "web.config");
			isvConfig = Path.Combine(site, "_Resources", "isv.config.xml");
			// Set again before every test because one test deletes this value; CreateSubKey opens
			// the key when it already exists.
			Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\MSCRM").SetValue("WebSitePath", site);
		}

		public void Dispose()
		{
			// Deletes the folder recursively but leaves the registry value in place.
			Directory.Delete(site, true);
		}

		private static XmlElement Load(string filename)
		{
			XmlDocument xml = new XmlDocument();
			xml.Load(filename);
			return xml.DocumentElement;
		}

		// Runs the installer as the framework does and checks whether it showed a message box,
		// which it closes so that no test waits on it.
		private void Run(bool install, bool shows = false)
		{
			bool shown = false;
			// A Windows Forms timer ticks only while this thread pumps messages, such as inside
			// the modal loop of a message box the installer shows, so it can close that box.
			Timer timer = new Timer { Interval = 200 };
			timer.Tick += delegate
			{
				// The list is a copy because closing a form changes OpenForms while it is being
				// enumerated.
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				{
					shown = true;
					form.Close();
				}
			};
			timer.Start();
			Installer1 installer = new Installer1();
			if (install)
			{
				installer.Install(new Hashtable());
			}
			else
			{
				installer.Uninstall(new Hashtable());
			}
			// Stops the timer so it cannot fire during a later test.
			timer.Dispose();
			Assert.Equal(shows, shown);
		}

		[Fact]
		public void InstallThenUninstallAddsAndRemovesAllEntries()
		{
			File.WriteAllText(webConfig, "<configuration><system.web></system.web></configuration>");
			File.WriteAllText(isvConfig, "<configuration><Root><MenuBar /><Areas /></Root></configuration>");
			// Compared as reparsed OuterXml rather than raw text, so uninstall only has to restore
			// the same XML; exact bytes are checked in a separate test.
			string webBefore = Load(webConfig).OuterXml;
			string isvBefore = Load(isvConfig).OuterXml;

			Run(true);
			XmlElement web = Load(webConfig);
			Assert.Contains("Version=1.0.0.26175", web.SelectSingleNode(Module).Attributes["type"].Value);
			Assert.NotNull(web.SelectSingleNode(Handler));
			Assert.NotNull(Load(isvConfig).SelectSingleNode(Button));

			Run(false);
			Assert.Equal(webBefore, Load(webConfig).OuterXml);
			Assert.Equal(isvBefore, Load(isvConfig).OuterXml);
		}

		[Fact]
		public void InstallTwiceKeepsOneOfEachAndReplacesOlderModule()
		{
			File.WriteAllText(webConfig, "<configuration><system.web><httpModules>"
				+ "<add name='SyteroRecentlyUsed' type='Old, Version=1.0.0.1' /></httpModules></system.web></configuration>");
			File.WriteAllText(isvConfig, "<configuration><Root><ToolBar>"
				+ "<Button WinParams='RU' Title='Kept' /></ToolBar></Root></configuration>");

			Run(true);
			Run(true);
			XmlElement web = Load(webConfig);
			Assert.Contains("Version=1.0.0.26175", web.SelectNodes(Module).Cast<XmlNode>().Single().Attributes["type"].Value);
			Assert.Single(web.SelectNodes(Handler));
			Assert.Equal("Kept", Load(isvConfig).SelectNodes(Button).Cast<XmlNode>().Single().Attributes["Title"].Value);
		}

		/// <summary>
		/// The expected shape lists Root's children in order, with ToolBar expanded to its buttons'
		/// WinParams. The toolbar goes before Areas, otherwise after MenuBar, otherwise at the end.
		/// An empty configuration gets a new Root, and an existing ToolBar gets RU placed first.
		/// </summary>
		[Theory]
		[InlineData("<Root><MenuBar /><Other /><Areas /></Root>", "MenuBar Other ToolBar(RU) Areas")]
		[InlineData("<Root><MenuBar /><Other /></Root>", "MenuBar ToolBar(RU) Other")]
		[InlineData("<Root><Other /></Root>", "Other ToolBar(RU)")]
		[InlineData("", "ToolBar(RU)")]
		[InlineData("<Root><ToolBar><Button WinParams='A' /></ToolBar></Root>", "ToolBar(RU A)")]
		public void InstallPlacesToolBarAndButton(string root, string expected)
		{
			File.WriteAllText(isvConfig, "<configuration>" + root + "</configuration>");

			Run(true);
			string shape = string.Join(" ", Load(isvConfig).SelectSingleNode("Root").ChildNodes.Cast<XmlNode>().Select(node =>
				node.Name == "ToolBar"
					? "ToolBar(" + string.Join(" ", node.ChildNodes.Cast<XmlNode>().Select(button => button.Attributes["WinParams"].Value)) + ")"
					: node.Name));
			Assert.Equal(expected, shape);
		}

		[Fact]
		public void UninstallKeepsOtherEntriesAndTheirSections()
		{
			File.WriteAllText(webConfig, "<configuration><system.web><httpModules><add name='Other' /></httpModules>"
				+ "<httpHandlers><add path='Other.aspx' /></httpHandlers></system.web></configuration>");
			File.WriteAllText(isvConfig, "<configuration><Root><ToolBar><Button WinParams='A' /></ToolBar></Root></configuration>");
			Run(true);

			Run(false);
			XmlElement web = Load(webConfig);
			Assert.Equal("<httpModules><add name=\"Other\" /></httpModules>", web.SelectSingleNode("system.web/httpModules").OuterXml);
			Assert.Equal("<httpHandlers><add path=\"Other.aspx\" /></httpHandlers>", web.SelectSingleNode("system.web/httpHandlers").OuterXml);
			Assert.Equal("<ToolBar><Button WinParams=\"A\" /></ToolBar>", Load(isvConfig).SelectSingleNode("Root/ToolBar").OuterXml);
		}

		[Fact]
		public void UninstallWithNothingToRemoveLeavesFilesByteForByte()
		{
			// Single quotes, the declaration and odd whitespace would all change if the file were
			// reparsed and saved, so equality shows that uninstall did not rewrite it.
			string web = "<?xml version='1.0'?>\n<configuration>\n  <system.web>  <httpModules><add name='Other'/></httpModules></system.web>\n</configuration>";
			string isv = "<configuration>\n<Root>  <ToolBar><Button WinParams='A'/></ToolBar></Root></configuration>";
			File.WriteAllText(webConfig, web);
			File.WriteAllText(isvConfig, isv);

			Run(false);
			Assert.Equal(web, File.ReadAllText(webConfig));
			Assert.Equal(isv, File.ReadAllText(isvConfig));
		}

		[Theory]
		[InlineData(null)]
		[InlineData("<configuration />")]
		public void InstallWithoutWebConfigOrSystemWebStillAddsButton(string web)
		{
			// Null means no web.config file exists at all.
			if (web != null)
			{
				File.WriteAllText(webConfig, web);
			}
			File.WriteAllText(isvConfig, "<configuration />");

			Run(true);
			// The web.config must stay unchanged, or still be absent, while the button is still
			// added.
			Assert.Equal(web, File.Exists(webConfig) ? File.ReadAllText(webConfig) : null);
			Assert.NotNull(Load(isvConfig).SelectSingleNode(Button));
		}

		[Fact]
		public void InstallWithoutRegistryValueShowsMessageAndLeavesFiles()
		{
			// Without the value, the installer must show a message box and write nothing.
			Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\MSCRM").DeleteValue("WebSitePath");
			File.WriteAllText(isvConfig, "<configuration />");

			Run(true, true);
			Assert.Equal("<configuration />", File.ReadAllText(isvConfig));
		}
	}
}
