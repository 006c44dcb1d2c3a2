/*
 * Creates and removes IIS pieces on the local machine through Microsoft.Web.Administration:
 * applications under "Default Web Site", application pools, site bindings and binding
 * certificates. Each public IIS method checks its string arguments, opens its own ServerManager,
 * commits its own changes and reports the outcome as a bool, logging through GlobalLog instead of
 * throwing. No state is shared between calls. The order matters for certificates:
 * AddSSLCertificate only finds a binding that AddSiteBinding, or something else, has already
 * created from the same protocol, address, port and host header. Other helpers write per-user
 * registry values, set static-content expiry through an external executable, and send a HEAD
 * request to a page.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using Installer.InstallerUtil;
using Microsoft.Web.Administration;
using WinUtilities;
using Common;

namespace Installer.InstallTools
{
	public class IISManager : I_IISManager
	{
		/// <summary>
		/// Matched against the text of a COMException in CreateVirtualDirectory; a match is logged
		/// as the directory already existing and counted as success.
		/// </summary>
		const string FileAlreadyExistsErrorCode = "0x800700B7";
		const string VirDirSchemaName = "IIsWebVirtualDir";
		const string ServerPath = "IIS://localhost/W3SVC/1";
		/// <summary>
		/// {0} receives the server name after RemoveWhiteSpace, and the key is created under
		/// HKEY_CURRENT_USER.
		/// </summary>
		const string SecurityConfigZoneRegKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\EscDomains\{0}";

		/// <summary>
		/// Adds an application at "/" plus the name on "Default Web Site", mapped to realPath. An
		/// application that already exists returns true at once, so defaultDoc is not applied and
		/// the site is not started. An empty defaultDoc skips the default-document step.
		/// </summary>
		public bool CreateVirtualDirectory(string nameDirectory, string realPath, string defaultDoc)
		{
			if (string.IsNullOrWhiteSpace(nameDirectory))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "CreateVirtualDirectory was passed an empty directory name.");
				return false;
			}

			if (string.IsNullOrWhiteSpace(realPath))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "CreateVirtualDirectory was passed an empty real path.");
				return false;
			}

			try
			{
				using (var serverManager = new ServerManager())
				{
					// If the site is missing, the indexer gives null and the chained access
					// throws, which ends in the general catch returning false.
					if (serverManager.Sites["Default Web Site"].Applications["/" + nameDirectory] != null)
					{
						GlobalLog.Log(GlobalLog.LogLevel.INFO, "Virtual Directory '{0}' already exists.", nameDirectory);
						return true;
					}

					serverManager.Sites["Default Web Site"].Applications.Add("/" + nameDirectory, realPath);
					// Committed before the default-document step, so the new application stays
					// saved even if that step later throws.
					serverManager.CommitChanges();

					if (!string.IsNullOrWhiteSpace(defaultDoc))
					{
						// Captured before the temporary pool is assigned so the application can be
						// put back on it afterwards; empty means the application had no pool, and
						// it is put back to none.
						var originalAppPool = serverManager.Sites["Default Web Site"].Applications["/" + nameDirectory].ApplicationPoolName;

						// A fresh GUID name keeps the temporary pool from colliding with any
						// existing pool. The application runs on it only until DeleteAppPool
						// removes it further down.
						var appPoolName = System.Guid.NewGuid().ToString();
						var appPool = serverManager.ApplicationPools.Add(appPoolName);
						appPool.ManagedRuntimeVersion = "v4.0";
						serverManager.Sites["Default Web Site"].Applications["/" + nameDirectory].ApplicationPoolName = appPoolName;
						serverManager.CommitChanges();

						var defaultDocSection = serverManager.Sites["Default Web Site"]
							.Applications["/" + nameDirectory]
							.GetWebConfiguration()
							.GetSection("system.webServer/defaultDocument");

						var filesCollection = defaultDocSection.GetCollection("files");


						// check to see if default document already exists.
						var defDocFound = false;
						for (var i = 0; i < filesCollection.Count; i++)
						{
							// The comparison ignores case by upper-casing both sides. For example,
							// "Index.HTML" matches an existing "index.html", and nothing is added.
							if (filesCollection[i].GetAttributeValue("value").ToString().ToUpperInvariant() ==
							defaultDoc.ToUpperInvariant())
							{
								defDocFound = true;
								break;
							}
						}

						// Add default document if it doesn't exist.
						if (!defDocFound)
						{
							var addElement = filesCollection.CreateElement();
							addElement["value"] = defaultDoc;
							// Index 0 puts the new document at the head of the list, so IIS tries
							// it before the entries already present.
							filesCollection.AddAt(0, addElement);
							serverManager.CommitChanges();
						}

						// Return application pool setting back to original
						serverManager.Sites["Default Web Site"].Applications["/" + nameDirectory].ApplicationPoolName = originalAppPool;

						serverManager.CommitChanges();
						// DeleteAppPool opens its own ServerManager after this one has committed
						// the reassignment. Its bool result is ignored, so a failed delete is only
						// logged.
						DeleteAppPool(appPoolName);
						if (!string.IsNullOrWhiteSpace(originalAppPool))
						{
							serverManager.ApplicationPools[originalAppPool].Recycle();
						}
					}

					// Runs after a new application is added, whether or not a default document was
					// given.
					serverManager.Sites["Default Web Site"].Start();
				}
			}
			catch (COMException comException)
			{
				// Matches on the exception's full text, not on its HResult property.
				if (comException.ToString().Contains(FileAlreadyExistsErrorCode))
				{
					GlobalLog.Log(GlobalLog.LogLevel.INFO, "Virtual Directory '{0}' already exists.", nameDirectory);
					return true;
				}

				GlobalLog.LogError(comException, "COM related problem while adding Virtual Directory: {0}", nameDirectory);
				return false;
			}
			catch (Exception ex)
			{
				GlobalLog.LogError(ex, "Problem adding Virtual Directory: {0}", nameDirectory);
				return false;
			}


			return true;
		}

		/// <summary>
		/// Adds a pool with the library's default settings. A pool of that name that already exists
		/// is left unchanged and still counts as success.
		/// </summary>
		public bool CreateAppPool(string metabasePath, string appPoolName)
		{
			if (string.IsNullOrWhiteSpace(metabasePath))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "CreateAppPool was passed an empty metabase path.");
				return false;
			}

			if (string.IsNullOrWhiteSpace(appPoolName))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "CreateAppPool was passed an empty App Pool Name.");
				return false;
			}

			try
			{
				using (var serverManager = new ServerManager())
				{
					if (serverManager.ApplicationPools[appPoolName] == null)
					{
						serverManager.ApplicationPools.Add(appPoolName);
						serverManager.CommitChanges();
					}
					else
					{
						GlobalLog.Log(GlobalLog.LogLevel.INFO, "Application Pool '{0}' already exists.", appPoolName);

					}
				}
			}
			catch (Exception ex)
			{
				GlobalLog.LogError(ex, "CreateAppPool encountered a problem creating app pool '{0}' at path '{1}'", appPoolName, metabasePath);
				return false;
			}


			return true;
		}

		/// <summary>
		/// Walks every pool and matches names ignoring case, so "MyPool" matches "mypool". The
		/// first match returns true, and an empty collection gives false.
		/// </summary>
		private static bool CheckAppPoolExists(string appPoolName)
		{
			var serverManager = new ServerManager();
			var appPools = serverManager.ApplicationPools;
			foreach (var apc in appPools)
			{
				if (string.Compare(apc.Name, appPoolName, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Removes the application at "/" plus the name from "Default Web Site". A missing
		/// application is logged and still returns true, so repeated calls are harmless.
		/// </summary>
		public bool DeleteVirtualDirectory(string nameDirectory)
		{
			if (string.IsNullOrWhiteSpace(nameDirectory))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "DeleteVirtualDirectory was passed an empty directory name.");
				return false;
			}

			try
			{
				using (ServerManager serverManager = new ServerManager())
				{
					var site = serverManager.Sites["Default Web Site"];
					Application application = site.Applications["/" + nameDirectory];
					if (application != null)
					{
						site.Applications.Remove(application);
						serverManager.CommitChanges();
					}
					else
					{
						GlobalLog.Log(GlobalLog.LogLevel.INFO, "Virtual Directory '{0}' does not exist.", nameDirectory);
					}
				}
			}
			catch (Exception ex)
			{
				GlobalLog.LogError(ex, "DeleteVirtualDirectory encountered a problem removing '{0}'", nameDirectory);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Removes the named pool. A missing pool is logged and still returns true.
		/// CreateVirtualDirectory relies on this method to drop its temporary pool.
		/// </summary>
		public bool DeleteAppPool(string appPoolName)
		{
			if (string.IsNullOrWhiteSpace(appPoolName))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "DeleteAppPool was passed an empty App Pool Name.");
				return false;
			}

			try
			{
				using (ServerManager serverManager = new ServerManager())
				{
					if (serverManager.ApplicationPools[appPoolName] != null)
					{
						serverManager.ApplicationPools.Remove(serverManager.ApplicationPools[appPoolName]);
						serverManager.CommitChanges();
					}
					else
					{
						GlobalLog.Log(GlobalLog.LogLevel.INFO, "Application Pool '{0}' does not exist.", appPoolName);
					}
				}
			}
			catch (Exception ex)
			{
				GlobalLog.LogError(ex, "DeleteAppPool encountered a problem deleting app pool '{0}'", appPoolName);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Writes http and https values under a per-user registry key named after the server.
		/// CreateSubKey opens the key if it already exists, so repeated calls overwrite the same
		/// two values.
		/// </summary>
		public bool AddSitesToSecurityConfigZone(string serverName)
		{
			if (string.IsNullOrWhiteSpace(serverName))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "AddSitesToSecurityConfigZone was passed an empty website Url.");
				return false;
			}

			try
			{
				var serverNameNoWhiteSpace = serverName.RemoveWhiteSpace();
				var subKeyPath = string.Format(SecurityConfigZoneRegKey, serverNameNoWhiteSpace);
				var subKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKeyPath);
				if (subKey == null)
				{
					GlobalLog.LogError("AddSitesToSecurityConfigZone could not open regitery key '{0}'", subKeyPath);
					return false;
				}

				// Passing an int stores both values as REG_DWORD 1.
				subKey.SetValue("http", 1);
				subKey.SetValue("https", 1);
				subKey.Close();

			}
			catch (Exception ex)
			{
				GlobalLog.LogError(ex, "AddSitesToSecurityConfigZone for serverName '{0}' encountered a problem", serverName);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Adds a binding to the named site unless one with the same protocol and binding string
		/// exists. The host header is not checked and may be empty.
		/// </summary>
		public bool AddSiteBinding(string siteName, string ipAddress, string tcpPort, string hostHeader, string protocol)
		{
			if (string.IsNullOrWhiteSpace(siteName))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "AddSiteBinding was passed an empty Site Name.");
				return false;
			}

			if (string.IsNullOrWhiteSpace(ipAddress))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "AddSiteBinding was passed an empty IP Address.");
				return false;
			}

			if (string.IsNullOrWhiteSpace(tcpPort))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "AddSiteBinding was passed an empty TCP Port.");
				return false;
			}

			if (string.IsNullOrWhiteSpace(protocol))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "AddSiteBinding was passed an empty protocol.");
				return false;
			}

			try
			{
				using (var serverManager = new ServerManager())
				{
					var site = serverManager.Sites[siteName];

					if (site == null)
					{
						GlobalLog.LogError("AddSiteBinding was passed site name '{0}' which could not be resolved into a site.", siteName);
						return false;
					}

					// IIS binding format is address:port:host. For example, "*", "80" and an empty
					// host give "*:80:".
					var bindingInfo = $"{ipAddress}:{tcpPort}:{hostHeader}";

					// Both comparisons are ordinal and case-sensitive, so "HTTP" does not match an
					// existing "http" binding, and a second binding would be added.
					if (site.Bindings.Any(b => b.Protocol == protocol && b.BindingInformation == bindingInfo))
					{
						GlobalLog.Log(GlobalLog.LogLevel.INFO, "AddSiteBinding binding '{0}' already exists on site {1}.", bindingInfo, siteName);
						return true;
					}


					var binding = site.Bindings.CreateElement();
					binding.Protocol = protocol;
					binding.BindingInformation = bindingInfo;
					site.Bindings.Add(binding);
					serverManager.CommitChanges();

				}


			}
			catch (Exception ex)
			{
				GlobalLog.LogError(ex, "AddSiteBinding encountered a problem");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs the executable in cmd twice. The first run sets the clientCache mode to UseExpires,
		/// and the second sets httpExpires to the time WinUtilities computes from
		/// secondsToAddToCurrentTime. The two outputs are returned concatenated. There is no
		/// try/catch here, so exceptions reach the caller.
		/// </summary>
		public string SetStaticContentExpiration(string cmd, string appPath, string secondsToAddToCurrentTime)
		{
			var winUtil = new WinUtilities.WinUtilities();
			var expiresTime = winUtil.GetTimeInFullDateTimePattern(secondsToAddToCurrentTime);
			// Null becomes empty, and embedded double quotes are backslash-escaped so the path
			// stays inside one quoted argument.
			var safeAppPath = (appPath ?? string.Empty).Replace("\"", "\\\"");
			var results = winUtil.RunExecutable(cmd, $"set config \"{safeAppPath}\" -section:system.webServer/staticContent /clientCache.cacheControlMode:\"UseExpires\"");
			results += winUtil.RunExecutable(cmd, $"set config \"{safeAppPath}\" -section:system.webServer/staticContent /clientCache.httpExpires:\"{expiresTime}\"");
			return results;
		}

		/// <summary>
		/// Finds the binding by exact protocol and binding string, then runs that binding's
		/// "AddSslCertificate" configuration method with the hash and store name. The ServerManager
		/// is disposed in finally, which also covers the early returns.
		/// </summary>
		public bool AddSSLCertificate(string siteName, string ipAddress, string tcpPort, string hostHeader, string protocol, string certHash, string certStore)
		{
			if (string.IsNullOrWhiteSpace(siteName))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "AddSSLCertificate was passed an empty site name.");
				return false;
			}

			if (string.IsNullOrWhiteSpace(certHash))
			{
				GlobalLog.Log(GlobalLog.LogLevel.ERROR, "AddSSLCertificate was passed an empty certHash.");
				return false;
			}

			ServerManager siteManager = null;
			try
			{
				siteManager = new ServerManager();
				var site = siteManager.Sites[siteName];
				var bindingInfo = $"{ipAddress}:{tcpPort}:{hostHeader}";
				// The lookup uses ordinal Equals, so the values must match what AddSiteBinding
				// built, character for character.
				var siteBinding = site.Bindings.FirstOrDefault(b => b.Protocol.Equals(protocol) && b.BindingInformation.Equals(bindingInfo));

				if (siteBinding == null)
				{
					GlobalLog.LogError("AddSSLCertificate bindings for site {0} could not be found.", siteName);
					return false;
				}

				// Any certificate already on the binding is kept, even one with a different hash,
				// and the call still reports success.
				if (siteBinding.CertificateHash != null)
				{
					GlobalLog.Log(GlobalLog.LogLevel.INFO, "AddSSLCertificate site {0} already has certificate set.", siteName);
					return true;
				}

				var method = siteBinding.Methods["AddSslCertificate"];
				if (method == null)
				{
					GlobalLog.LogError("AddSSLCertificate binding had no 'AddSslCertificate' method. Can not proceed in adding cert to site {0}", siteName);
					return false;
				}

				var methodInstance = method.CreateInstance();
				methodInstance.Input.SetAttributeValue("certificateHash", certHash);
				methodInstance.Input.SetAttributeValue("certificateStoreName", certStore);
				methodInstance.Execute();
			}
			catch (Exception ex)
			{
				GlobalLog.LogError(ex, "AddSSLCertificate encountered a problem adding cert to site '{0}'", siteName);
				return false;
			}
			finally
			{
				siteManager?.Dispose();
			}


			return true;

		}


		/// <summary>
		///   Gives a DirectoryEntry object to specified virtual directory name
		/// </summary>
		/// <returns> DirectoryEntry object </returns> 
		private static DirectoryEntry GetDirectoryEntry(DirectoryEntry parent, string directoryName)
		{
			// Returns the first child whose schema name is IIsWebVirtualDir and whose name equals
			// directoryName ignoring case, or null when none matches.
			return (from child in parent.Children.OfType<DirectoryEntry>() where string.Compare(VirDirSchemaName, child.SchemaEntry.Name, StringComparison.InvariantCultureIgnoreCase) == 0 where string.Compare(directoryName, child.Name, StringComparison.InvariantCultureIgnoreCase) == 0 select child).FirstOrDefault();
		}

		public void TouchWebPage(string webPagePath)
		{
			try
			{
				// CreateHttp throws for a malformed or non-HTTP address, and the outer catch only
				// logs that.
				var request = WebRequest.CreateHttp(webPagePath);
				request.Method = "HEAD";
				// The HEAD request is sent without waiting for the response, so the call returns
				// at once; it exists only to make the server load the page. The response is closed
				// when it comes, and failures to send or to answer are logged and ignored.
				request.BeginGetResponse(result =>
				{
					try
					{
						request.EndGetResponse(result).Close();
					}
					catch (Exception ex)
					{
						GlobalLog.LogError(ex, "TouchWebPage encountered a problem getting the response from '{0}'", webPagePath);
					}
				}, null);
			}
			catch (Exception ex)
			{
				GlobalLog.LogError(ex, "TouchWebPage encountered a problem sending request to '{0}'", webPagePath);
			}
		}
	}
}
