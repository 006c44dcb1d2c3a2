/*
 * Drives IISManager's methods against a scratch copy of applicationHost.config and checks the
 * results by reading the saved XML back from disk. Small helpers pick out applications, pool
 * names, default documents or bindings from that file. Several tests compare the whole file text
 * before and after a call to show that a failed or repeated call writes nothing. Other tests look
 * beyond the file, at registry keys, at an external command's output and at an HTTP request caught
 * by a local listener.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace Installer.InstallTools.Tests
{
	/// <summary>
	/// Each test works on its own copy of the built applicationHost.config, named by APPHOST_CONFIG.
	/// That variable is the process's, so the tests stay in this one class, which xunit runs one at a time.
	/// </summary>
	public class IISManagerTests : IDisposable
	{
		const string Site = "Default Web Site";
		const string MetabasePath = "IIS://localhost/W3SVC/AppPools";
		readonly string config = Path.GetTempFileName();
		readonly IISManager manager = new IISManager();

		public IISManagerTests()
		{
			// Overwrite is required because GetTempFileName has already created this file; each
			// test starts from an unchanged copy of the built config.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applicationHost.config"), config, true);
			// Every ServerManager made after this loads from and saves to the copy, since the stub
			// reads this variable for its path.
			Environment.SetEnvironmentVariable("APPHOST_CONFIG", config);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("APPHOST_CONFIG", null);
			File.Delete(config);
		}

		/// <summary>
		/// Loading afresh rather than keeping a document shows only what the manager saved;
		/// SingleOrDefault gives null when no application has the path and throws if two share it.
		/// </summary>
		XElement Application(string path)
		{
			return XDocument.Load(config).Descendants("application").SingleOrDefault(a => (string)a.Attribute("path") == path);
		}

		string[] Pools()
		{
			return XDocument.Load(config).Descendants("applicationPools").Elements("add").Select(p => (string)p.Attribute("name")).ToArray();
		}

		string[] DefaultDocuments()
		{
			return XDocument.Load(config).Descendants("location").Single().Descendants("files").Elements("add").Select(f => (string)f.Attribute("value")).ToArray();
		}

		XElement[] Bindings(string bindingInformation)
		{
			return XDocument.Load(config).Descendants("binding").Where(b => (string)b.Attribute("bindingInformation") == bindingInformation).ToArray();
		}

		[Fact]
		public void CreateVirtualDirectoryPutsItsDefaultDocumentFirstAndKeepsItsPool()
		{
			I_IISManager iis = manager;
			Assert.True(iis.CreateVirtualDirectory("shop", "/tmp/shop", "default.htm"));
			Assert.True(iis.DeleteVirtualDirectory("shop"));

			Assert.True(iis.CreateVirtualDirectory("shop", "/tmp/shop", "index.html"));

			var application = Application("/shop");
			Assert.Equal("/tmp/shop", (string)application.Element("virtualDirectory").Attribute("physicalPath"));
			// With DefaultAppPool here and no other name in Pools, any pool the call made along
			// the way is gone again.
			Assert.Equal("DefaultAppPool", (string)application.Attribute("applicationPool"));
			// Deleting the directory leaves default.htm in the list, and the newer document is put
			// ahead of it.
			Assert.Equal(new[] { "index.html", "default.htm" }, DefaultDocuments());
			Assert.Equal(new[] { "DefaultAppPool" }, Pools());

			// With no default pool, the application is put back to none, not left on the deleted temporary pool.
			var document = XDocument.Load(config);
			// The stub's ApplicationPoolName reads this attribute when an application sets none,
			// so after removal it gives null.
			document.Descendants("applicationDefaults").Single().Attribute("applicationPool").Remove();
			document.Save(config);
			Assert.True(iis.CreateVirtualDirectory("blog", "/tmp/blog", "index.html"));
			Assert.Null(Application("/blog").Attribute("applicationPool"));
			Assert.Equal(new[] { "DefaultAppPool" }, Pools());
		}

		[Fact]
		public void DeleteVirtualDirectoryRemovesIt()
		{
			I_IISManager iis = manager;
			Assert.True(iis.CreateVirtualDirectory("shop", "/tmp/shop", null));

			Assert.True(iis.DeleteVirtualDirectory("shop"));

			Assert.Null(Application("/shop"));
		}

		[Fact]
		public void CreateAppPoolAddsItAndDeleteAppPoolRemovesIt()
		{
			Assert.True(manager.CreateAppPool(MetabasePath, "ShopPool"));
			Assert.Equal(new[] { "DefaultAppPool", "ShopPool" }, Pools());

			Assert.True(manager.DeleteAppPool("ShopPool"));
			Assert.Equal(new[] { "DefaultAppPool" }, Pools());
		}

		[Fact]
		public void AddSitesToSecurityConfigZoneTrustsTheHostWithoutItsWhiteSpace()
		{
			// The key is named by the host with its spaces removed: " my host " becomes myhost.
			const string key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\EscDomains\myhost";
			I_IISManager iis = manager;
			try
			{
				Assert.True(iis.AddSitesToSecurityConfigZone(" my host "));

				using (var subKey = Registry.CurrentUser.OpenSubKey(key))
				{
					// Equal with the int 1 holds only if the values were written as DWORDs, which
					// GetValue returns as int.
					Assert.Equal(1, subKey.GetValue("http"));
					Assert.Equal(1, subKey.GetValue("https"));
				}
			}
			finally
			{
				// False lets cleanup pass quietly when the key was never made, so a failed
				// assertion is not hidden by a second error.
				Registry.CurrentUser.DeleteSubKeyTree(key, false);
			}
		}

		[Fact]
		public void AddSiteBindingAddsTheBindingOnce()
		{
			Assert.True(manager.AddSiteBinding(Site, "*", "443", "shop.local", "https"));
			// The repeated call still succeeds; Single below shows it added no second binding.
			Assert.True(manager.AddSiteBinding(Site, "*", "443", "shop.local", "https"));

			// Address, port and host are joined with colons: "*", "443" and "shop.local" give
			// *:443:shop.local.
			Assert.Equal("https", (string)Bindings("*:443:shop.local").Single().Attribute("protocol"));
		}

		[Fact]
		public void AddSSLCertificateSetsTheHashAndStoreOnTheBinding()
		{
			Assert.True(manager.AddSiteBinding(Site, "*", "443", "shop.local", "https"));

			Assert.True(manager.AddSSLCertificate(Site, "*", "443", "shop.local", "https", "0123ABCD", "My"));

			var binding = Bindings("*:443:shop.local").Single();
			Assert.Equal("0123ABCD", (string)binding.Attribute("certificateHash"));
			Assert.Equal("My", (string)binding.Attribute("certificateStoreName"));
		}

		[Fact]
		public void SetStaticContentExpirationRunsBothCommandsWithTheExpiryTime()
		{
			// With echo as the tool, the output is the arguments of each command run.
			var output = manager.SetStaticContentExpiration("/bin/echo", "Default \"Web\" Site/shop", "86400");

			// The escaped quotes reach the tool inside the path, which stays one argument.
			const string command = "set config Default \"Web\" Site/shop -section:system.webServer/staticContent /clientCache.";
			var commands = command + "cacheControlMode:UseExpires\n" + command + "httpExpires:";
			Assert.StartsWith(commands, output);
			var expires = DateTime.Parse(output.Substring(commands.Length));
			// 86400 seconds is one day from now; the ten-second margin either side absorbs the run
			// time.
			Assert.InRange(expires, DateTime.Now.AddSeconds(86390), DateTime.Now.AddSeconds(86410));
		}

		[Fact]
		public async Task TouchWebPageSendsAHeadRequest()
		{
			// Port 0 lets the system choose a free port; the TCP listener is stopped again so
			// HttpListener can bind to it.
			var freePort = new TcpListener(IPAddress.Loopback, 0);
			freePort.Start();
			var url = $"http://127.0.0.1:{((IPEndPoint)freePort.LocalEndpoint).Port}/warm/";
			freePort.Stop();
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add(url);
				listener.Start();
				// Waiting for a request starts before the call, so its task can be raced against
				// the timeout.
				var request = listener.GetContextAsync();

				manager.TouchWebPage(url);

				// WhenAny returns whichever task ends first; the request must beat the ten-second
				// delay.
				Assert.Same(request, await Task.WhenAny(request, Task.Delay(TimeSpan.FromSeconds(10))));
				var context = await request;
				Assert.Equal("HEAD", context.Request.HttpMethod);
				context.Response.Close();
			}
		}

		/// <summary>
		/// Each row passes one empty or whitespace-only argument; the row CreateAppPool, "",
		/// ShopPool, for example, calls CreateAppPool("", "ShopPool") through reflection.
		/// </summary>
		[Theory]
		[InlineData("CreateVirtualDirectory", " ", "/tmp/shop", "index.html")]
		[InlineData("CreateVirtualDirectory", "shop", "", "index.html")]
		[InlineData("DeleteVirtualDirectory", "")]
		[InlineData("CreateAppPool", "", "ShopPool")]
		[InlineData("CreateAppPool", MetabasePath, " ")]
		[InlineData("DeleteAppPool", "")]
		[InlineData("AddSitesToSecurityConfigZone", " ")]
		[InlineData("AddSiteBinding", "", "*", "443", "shop.local", "https")]
		[InlineData("AddSiteBinding", Site, "", "443", "shop.local", "https")]
		[InlineData("AddSiteBinding", Site, "*", "", "shop.local", "https")]
		[InlineData("AddSiteBinding", Site, "*", "443", "shop.local", "")]
		[InlineData("AddSSLCertificate", "", "*", "80", "", "http", "0123ABCD", "My")]
		[InlineData("AddSSLCertificate", Site, "*", "80", "", "http", " ", "My")]
		public void AnEmptyArgumentGivesFalseAndChangesNothing(string method, params string[] arguments)
		{
			var before = File.ReadAllText(config);

			Assert.False((bool)typeof(IISManager).GetMethod(method).Invoke(manager, arguments));

			Assert.Equal(before, File.ReadAllText(config));
		}

		[Fact]
		public void AnExistingApplicationOrPoolCountsAsSuccessAndIsLeftAsItIs()
		{
			Assert.True(manager.CreateAppPool(MetabasePath, "ShopPool"));
			Assert.True(manager.CreateVirtualDirectory("shop", "/tmp/shop", null));
			var before = File.ReadAllText(config);

			// Repeating both calls, with another physical path and a default document, still gives
			// true; the unchanged text below shows neither was applied.
			Assert.True(manager.CreateAppPool(MetabasePath, "ShopPool"));
			Assert.True(manager.CreateVirtualDirectory("shop", "/tmp/other", "index.html"));

			Assert.Equal(before, File.ReadAllText(config));
		}

		[Fact]
		public void ADefaultDocumentListedInAnotherCaseIsNotAddedAgain()
		{
			Assert.True(manager.CreateVirtualDirectory("shop", "/tmp/shop", "Index.html"));
			Assert.True(manager.DeleteVirtualDirectory("shop"));

			// Default documents are matched without regard to case, and the first spelling stays.
			Assert.True(manager.CreateVirtualDirectory("shop", "/tmp/shop", "INDEX.HTML"));

			Assert.Equal(new[] { "Index.html" }, DefaultDocuments());
		}

		[Fact]
		public void AnUnknownSiteOrBindingGivesFalse()
		{
			var before = File.ReadAllText(config);

			// The first call fails for a site that does not exist, the second for a binding that
			// was never added.
			Assert.False(manager.AddSiteBinding("No Such Site", "*", "443", "shop.local", "https"));
			Assert.False(manager.AddSSLCertificate(Site, "*", "443", "shop.local", "https", "0123ABCD", "My"));

			Assert.Equal(before, File.ReadAllText(config));
		}

		[Fact]
		public void ABindingThatHasACertificateKeepsIt()
		{
			Assert.True(manager.AddSiteBinding(Site, "*", "443", "shop.local", "https"));
			Assert.True(manager.AddSSLCertificate(Site, "*", "443", "shop.local", "https", "0123ABCD", "My"));

			// The second certificate call reports success, but the assertion shows the first hash
			// stays on the binding.
			Assert.True(manager.AddSSLCertificate(Site, "*", "443", "shop.local", "https", "4567EF01", "WebHosting"));

			Assert.Equal("0123ABCD", (string)Bindings("*:443:shop.local").Single().Attribute("certificateHash"));
		}
	}
}
