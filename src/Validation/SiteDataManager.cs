/*
 * Keeps, per Windows user, a list of site addresses with their approval state and a base64
 * certificate in a settings.xml next to the running executable. SiteEntry holds one record and
 * decides whether its approval is still in effect. SiteDataManager reads and writes the XML while
 * holding one machine-wide named mutex, and caches the merged list. AddNewSite normalises the
 * address, edits the lists returned by LoadSitesInternal and writes them with SaveSites, which
 * drops cached lists so the next LoadSites rereads the file. While loading, each certificate is
 * checked against two embedded CA certificates, and entries whose chain fails become blocked.
 */
namespace BelvoVik.Tac.ClientServices.Core.Validation
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Security.AccessControl;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Principal;
	using System.Text;
	using System.Threading;
	using System.Xml;
	using Org.BouncyCastle.Security;
	using Org.BouncyCastle.X509;
	using BelvoVik.Tac.ClientServices.Common.Core.Native;
	using BelvoVik.Tac.ClientServices.Core.Properties;

	internal class SiteEntry
	{
		private string _address;
		private DateTime _approveDateUtc;
		private int _approvePeriod;
		private SiteApproveState _approveState;
		private string _certificate;
		private DateTime _certificateRecheck;
		private string _guid;
		private byte[] _certificateBytes;
		private X509Certificate2 _certificateObj;

		/// <summary>
		/// LoadSitesInternal sets this when the chain check fails; a later entry for the same
		/// address with a valid chain replaces such an entry.
		/// </summary>
		public bool IsInvalidCert;

		public X509Certificate2 CertificateObj
		{
			get { return _certificateObj; }
		}

		public string Guid
		{
			get { return _guid; }
			set { _guid = value; }
		}

		public DateTime CertificateRecheck
		{
			get { return _certificateRecheck; }
			set { _certificateRecheck = value; }
		}

		/// <summary>
		/// Decodes the base64 text and builds the certificate object; bad base64 makes
		/// Convert.FromBase64String throw, and assigning null or empty keeps the bytes and object
		/// from the earlier value.
		/// </summary>
		public string Certificate
		{
			get { return _certificate; }
			set
			{
				_certificate = value;

				if (!string.IsNullOrEmpty(_certificate))
				{
					_certificateBytes = Convert.FromBase64String(_certificate);

					if (_certificateBytes != null && _certificateBytes.Length > 0)
					{
						_certificateObj = new X509Certificate2(_certificateBytes);
					}
				}
			}
		}

		public byte[] CertificateBytes
		{
			get { return _certificateBytes; }
		}

		public SiteApproveState ApproveState
		{
			get { return _approveState; }
			set { _approveState = value; }
		}

		public DateTime ApproveDateUtc
		{
			get { return _approveDateUtc; }
			set { _approveDateUtc = value; }
		}

		/// <summary>
		/// Local-time view used by IsValidEntry for day and period checks, and by SaveSites when
		/// writing the date.
		/// </summary>
		public DateTime ApproveDate
		{
			get { return ApproveDateUtc.ToLocalTime(); }
		}

		public int ApprovePeriod
		{
			get { return _approvePeriod; }
			set { _approvePeriod = value; }
		}

		public string Address
		{
			get { return _address; }
			set { _address = value; }
		}

		public bool IsValidEntry()
		{
			return IsValidEntry(true);
		}

		/// <summary>
		/// ApprovedAlways always counts, ApprovedToday only on the same local calendar day, and
		/// ApprovedPeriod until ApproveDate plus ApprovePeriod days (approved at 10:00 on the 1st
		/// with period 3, it holds until 10:00 on the 4th); any other state returns false. A
		/// decoded certificate is also needed, and when validateCertificate is true its validity
		/// window must include now.
		/// </summary>
		public bool IsValidEntry(bool validateCertificate)
		{
			if (_approveState == SiteApproveState.ApprovedAlways || (_approveState == SiteApproveState.ApprovedToday && DateTime.Now.Date == ApproveDate.Date) || (_approveState == SiteApproveState.ApprovedPeriod && DateTime.Now <= ApproveDate.AddDays(ApprovePeriod)))
			{
				if (CertificateBytes != null && CertificateBytes.Length > 0 && CertificateObj != null)
				{
					if (!validateCertificate || IsValidCertificate(CertificateObj))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Checks only the NotBefore/NotAfter window against local time, not the issuer chain.
		/// </summary>
		private static bool IsValidCertificate(X509Certificate2 certificate)
		{
			if (certificate.NotBefore <= DateTime.Now && DateTime.Now <= certificate.NotAfter)
			{
				return true;
			}

			return false;
		}
	}

	internal static class SiteDataManager
	{
		/// <summary>
		/// The Global\ prefix puts the mutex in the machine-wide namespace, so processes in other
		/// sessions wait on the same lock.
		/// </summary>
		private const string LockMutexId = "6DF00D55-B267-42CB-B2A3-A4236E1F3A0A";
		private static readonly CommandMonitor Log;
		private static readonly X509Certificate2 TacCaCert;
		private static readonly X509Certificate2 RootCaCert;
		private static readonly string DataFilePath;
		/// <summary>
		/// Keys compare case-insensitively; LoadSites stores the merged list of all users under the
		/// empty key, and SaveSites removes entries after writing.
		/// </summary>
		private static readonly Dictionary<string, List<SiteEntry>> Cache;

		/// <summary>
		/// Loads the two embedded CA certificates used for chain checks and builds the settings
		/// path from the main module's folder.
		/// </summary>
		static SiteDataManager()
		{
			Log = new CommandMonitor("EngineEventSource");

			TacCaCert = new X509Certificate2(Resources.PS_TAC_CA_cert);
			RootCaCert = new X509Certificate2(Resources.PS_Root_CA_Cert);
			Cache = new Dictionary<string, List<SiteEntry>>(StringComparer.OrdinalIgnoreCase);

			using (var p = Process.GetCurrentProcess())
			{
				var fi = new FileInfo(p.MainModule.FileName);
				DataFilePath = Path.Combine(fi.DirectoryName, "settings.xml");
			}
		}

		/// <summary>
		/// Returns without changes when any argument is empty, and throws when the current user's
		/// ID cannot be read. The mutex is held for up to 30 seconds; if it is not acquired nothing
		/// is written. LoadSitesInternal and SaveSites take the same named mutex on this thread,
		/// which a Windows mutex allows because the owning thread can wait on it again.
		/// </summary>
		public static void AddNewSite(string siteAddress, SiteApproveState state, int allowPeriod, string siteGuid, string siteCert, bool isUpdate)
		{
			if (string.IsNullOrEmpty(siteCert) || string.IsNullOrEmpty(siteGuid) || string.IsNullOrEmpty(siteAddress))
			{
				Log.Warning("SiteDataManager.AddNewSite(). Site data is invalid. siteAddress: \"" + siteAddress + "\". siteGuid: \"" + siteGuid + "\". siteCert: \"" + siteCert + "\".");
				return;
			}

			var userUniqueId = UserManager.GetCurrentUserUniqueId();

			if (string.IsNullOrEmpty(userUniqueId))
			{
				throw new InvalidOperationException("Unable to retrieve current user unique ID.");
			}

			using (var mutex = new Mutex(false, @"Global\" + LockMutexId))
			{
				bool mutexAcquired;

				try
				{
					mutexAcquired = mutex.WaitOne(30000, false);
				}
				catch (AbandonedMutexException)
				{
					mutexAcquired = true;
				}

				if (mutexAcquired)
				{
					try
					{
						var address = siteAddress;

						// Addresses are stored with a trailing slash, so "site" and "site/" are
						// one entry.
						if (!address.EndsWith("/"))
						{
							address += "/";
						}

						var userIdList = new List<string>();
						// The empty ID stands for the current user: SaveSites(List) looks up the
						// real ID before writing.
						userIdList.Add(string.Empty);

						// For an update, each distinct user ID in the file is added too; nodes
						// without an ID map to the empty ID already in the list.
						if (isUpdate)
						{
							var doc = new XmlDocument();
							doc.XmlResolver = null;
							doc.Load(DataFilePath);

							var users = doc.SelectNodes("//root/users/user");
							foreach (XmlNode userNode in users)
							{
								var idNode = userNode.SelectSingleNode("id");
								var userId = string.Empty;
								if (idNode != null && string.IsNullOrEmpty(idNode.InnerText) == false)
								{
									userId = idNode.InnerText;
								}

								if (userIdList.Contains(userId) == false)
								{
									userIdList.Add(userId);
								}
							}
						}

						foreach (var uid in userIdList)
						{
							// For the empty ID this list merges the sites of every user node in
							// the file.
							var sites = LoadSitesInternal(uid);
							SiteEntry newSiteEntry = null;
							var found = false;

							foreach (var site in sites)
							{
								if (StringComparer.OrdinalIgnoreCase.Equals(site.Address, address))
								{
									newSiteEntry = site;
									found = true;
									break;
								}
							}

							if (found == false)
							{
								// A new entry is created only for the approved states and
								// BlockedPermanently; any other state only updates an entry that
								// already exists.
								if (state == SiteApproveState.ApprovedAlways || state == SiteApproveState.ApprovedPeriod || state == SiteApproveState.ApprovedToday || state == SiteApproveState.BlockedPermanently)
								{
									newSiteEntry = new SiteEntry();
									newSiteEntry.Address = address;
									sites.Add(newSiteEntry);
								}
							}

							if (newSiteEntry != null)
							{
								newSiteEntry.ApproveState = state;
								newSiteEntry.ApprovePeriod = allowPeriod;
								newSiteEntry.ApproveDateUtc = DateTime.UtcNow;
								newSiteEntry.Certificate = siteCert;
								newSiteEntry.Guid = siteGuid;
							}

							if (string.IsNullOrEmpty(uid))
							{
								SaveSites(sites);
							}
							else
							{
								SaveSites(uid, sites);
							}
						}
					}
					finally
					{
						mutex.ReleaseMutex();
					}
				}
			}
		}

		/// <summary>
		/// If the user ID lookup throws, the warning is logged and the sites are written under an
		/// empty ID.
		/// </summary>
		private static void SaveSites(List<SiteEntry> sites)
		{
			Log.Debug("SiteDataManager.SaveSites(). No user.");

			string userId = string.Empty;

			try
			{
				userId = UserManager.GetCurrentUserUniqueId();
			}
			catch (Exception e)
			{
				Log.Warning("SiteDataManager.SaveSites(). Error getting user ID. Error: " + e);
			}

			SaveSites(userId, sites);
		}

		/// <summary>
		/// Finds the user node whose id matches, ignoring case, or appends a new one, then replaces
		/// its contents with the id and a sites list. Cached lists are dropped afterwards, whether
		/// or not the mutex was acquired and the file written.
		/// </summary>
		private static void SaveSites(string userId, List<SiteEntry> sites)
		{
			Log.Debug("SiteDataManager.SaveSites(). userId: \"" + userId + "\".");

			using (var mutex = new Mutex(false, @"Global\" + LockMutexId))
			{
				bool mutexAcquired;

				try
				{
					mutexAcquired = mutex.WaitOne(30000, false);
				}
				catch (AbandonedMutexException)
				{
					mutexAcquired = true;
				}

				if (mutexAcquired)
				{
					try
					{
						if (!File.Exists(DataFilePath))
						{
							CreateDefaultDataFile();
						}

						var xmlDoc = new XmlDocument();
						xmlDoc.XmlResolver = null;
						xmlDoc.Load(DataFilePath);

						var usersCollection = xmlDoc.SelectSingleNode("//root/users");

						// A fresh file from CreateDefaultDataFile contains only "<root />", so
						// this branch rebuilds the document with an empty users element.
						if (usersCollection == null)
						{
							xmlDoc.LoadXml("<root><users /></root>");
							usersCollection = xmlDoc.SelectSingleNode("//root/users");
						}

						XmlNode userNodeToUpdate = null;

						foreach (XmlNode userNode in usersCollection.SelectNodes("user"))
						{
							var uid = userNode.SelectSingleNode("id");

							if (uid != null && StringComparer.OrdinalIgnoreCase.Equals(uid.InnerText, userId))
							{
								userNodeToUpdate = userNode;
								break;
							}
						}

						if (userNodeToUpdate == null)
						{
							userNodeToUpdate = xmlDoc.CreateElement("user");
							usersCollection.AppendChild(userNodeToUpdate);
						}

						using (var buffer = new MemoryStream())
						{
							using (var writer = new XmlTextWriter(buffer, new UTF8Encoding(false)))
							{
								writer.WriteElementString("id", string.Empty, userId);
								writer.WriteStartElement("sites");

								var savedAddresses = new List<string>();

								foreach (var site in sites)
								{
									// savedAddresses stays sorted, so BinarySearch returns a match
									// index (the later duplicate is skipped and the first wins) or
									// the complement of the insert point: searching "b/" in ["a/",
									// "c/"] gives -2, and ~(-2) = 1 inserts it between them.
									var i = savedAddresses.BinarySearch(site.Address, StringComparer.OrdinalIgnoreCase);

									if (i > -1)
									{
										continue;
									}

									savedAddresses.Insert(~i, site.Address);

									writer.WriteStartElement("site");
									writer.WriteElementString("guid", string.Empty, site.Guid);
									writer.WriteElementString("address", string.Empty, site.Address);
									// The round-trip "O" format keeps the local offset, and
									// LoadSitesInternal parses it back and converts to UTC.
									writer.WriteElementString("approveDate", string.Empty, site.ApproveDate.ToString("O"));
									writer.WriteElementString("approveState", string.Empty, ((int)site.ApproveState).ToString());
									writer.WriteElementString("approvePeriod", string.Empty, site.ApprovePeriod.ToString());
									writer.WriteStartElement("cert");
									writer.WriteCData(site.Certificate);
									writer.WriteEndElement();
									writer.WriteElementString("certRecheck", string.Empty, site.CertificateRecheck.ToString("O"));
									writer.WriteEndElement();
								}

								writer.WriteEndElement();
								writer.Flush();
							}

							// The writer produced only the id and sites elements, which replace
							// every child of the user node.
							userNodeToUpdate.InnerXml = Encoding.UTF8.GetString(buffer.ToArray());
						}

						xmlDoc.Save(DataFilePath);
					}
					finally
					{
						mutex.ReleaseMutex();
					}
				}
			}

			lock (Cache)
			{
				if (Cache.ContainsKey(userId))
				{
					Cache.Remove(userId);
				}

				if (Cache.ContainsKey(string.Empty))
				{
					Cache.Remove(string.Empty);
				}
			}
		}

		public static SiteEntry GetSiteEntryByAddress(string siteAddress)
		{
			if (string.IsNullOrEmpty(siteAddress))
			{
				return null;
			}

			var address = siteAddress;

			if (!address.EndsWith("/"))
			{
				address += "/";
			}

			// Uses the cached merged list of all users, so a match may come from any user's node.
			var list = LoadSites();

			foreach (var site in list)
			{
				if (StringComparer.OrdinalIgnoreCase.Equals(site.Address, address))
				{
					return site;
				}
			}

			return null;
		}

		/// <summary>
		/// This function uses cache, hence maybe receive outdated data.
		/// </summary>
		public static List<SiteEntry> LoadSites()
		{
			lock (Cache)
			{
				List<SiteEntry> sites;

				var userId = string.Empty;

				if (Cache.TryGetValue(userId, out sites))
				{
					return sites;
				}

				// The empty key filled here is also removed by every SaveSites call; callers get
				// this same List instance.
				sites = LoadSitesInternal();

				if (Cache.ContainsKey(userId))
				{
					Cache.Remove(userId);
				}

				Cache.Add(userId, sites);
				return sites;
			}
		}

		/// <summary>
		/// Returns an empty list when the file is missing (after creating it) or when the mutex is
		/// not acquired within 30 seconds.
		/// </summary>
		private static List<SiteEntry> LoadSitesInternal(string userId)
		{
			Log.Debug("SiteDataManager.LoadSitesInternal(). userId: \"" + userId + "\".");

			using (var mutex = new Mutex(false, @"Global\" + LockMutexId))
			{
				bool mutexAcquired;

				try
				{
					mutexAcquired = mutex.WaitOne(30000, false);
				}
				catch (AbandonedMutexException)
				{
					mutexAcquired = true;
				}

				if (mutexAcquired)
				{
					try
					{
						if (!File.Exists(DataFilePath))
						{
							CreateDefaultDataFile();
							return new List<SiteEntry>();
						}

						var sites = new List<SiteEntry>();
						var doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.Load(DataFilePath);

						var found = false;

						var chain = new List<X509Certificate2>();

						var users = doc.SelectNodes("//root/users/user");

						foreach (XmlNode userNode in users)
						{
							var id = userNode.SelectSingleNode("id");

							// With a non-empty userId, only nodes with that ID, an empty ID or no
							// id element are read; an empty userId reads every node.
							if (!string.IsNullOrEmpty(userId) && id != null && !(StringComparer.OrdinalIgnoreCase.Equals(id.InnerText, userId) || string.IsNullOrEmpty(id.InnerText)))
							{
								continue;
							}

							var curSites = userNode.SelectNodes("sites/site");

							foreach (XmlNode siteNode in curSites)
							{
								try
								{
									found = false;

									var siteEntry = new SiteEntry();
									// A missing child element or unparsable number throws here;
									// the catch below logs it and skips only this site.
									siteEntry.Address = siteNode.SelectSingleNode("address").InnerText;
									siteEntry.Guid = siteNode.SelectSingleNode("guid").InnerText;
									siteEntry.ApproveDateUtc = DateTime.Parse(siteNode.SelectSingleNode("approveDate").InnerText).ToUniversalTime();
									siteEntry.ApproveState = (SiteApproveState)int.Parse(siteNode.SelectSingleNode("approveState").InnerText);
									siteEntry.ApprovePeriod = int.Parse(siteNode.SelectSingleNode("approvePeriod").InnerText);
									siteEntry.Certificate = siteNode.SelectSingleNode("cert").InnerText;
									siteEntry.CertificateRecheck = DateTime.Parse(siteNode.SelectSingleNode("certRecheck").InnerText);

									bool certIsValid = true;

									if (!string.IsNullOrEmpty(siteEntry.Certificate) && siteEntry.CertificateBytes != null && siteEntry.CertificateBytes.Length > 0)
									{
										// The chain is site, intermediate, root: each certificate
										// must be valid now and verify against the next one's
										// public key, and the root verifies against its own key.
										// For i = 0 the site certificate is checked with the
										// intermediate's key, for i = 1 the intermediate with the
										// root's key, for i = 2 the root with itself.
										chain.Clear();
										chain.Add(siteEntry.CertificateObj);
										chain.Add(TacCaCert);
										chain.Add(RootCaCert);

										for (var i = 0; i < chain.Count; i++)
										{
											var certBouncyCastle = DotNetUtilities.FromX509Certificate(chain[i]);

											if (!certBouncyCastle.IsValidNow)
											{
												certIsValid = false;
												break;
											}

											var parentCertBouncyCastle = DotNetUtilities.FromX509Certificate(i + 1 < chain.Count ? chain[i + 1] : chain[i]);

											try
											{
												certBouncyCastle.Verify(parentCertBouncyCastle.GetPublicKey());
											}
											catch
											{
												certIsValid = false;
												break;
											}
										}
									}
									else
									{
										certIsValid = false;
									}

									for (var i = 0; i < sites.Count; i++)
									{
										var site = sites[i];

										if (StringComparer.OrdinalIgnoreCase.Equals(site.Address, siteEntry.Address))
										{
											// A repeated address replaces the kept entry only when
											// the kept one had a failed chain and this one passes,
											// or when this one passes, has a later NotBefore and
											// is still approved ignoring certificate dates;
											// otherwise the earlier entry stays.
											if (site.IsInvalidCert && certIsValid || (certIsValid && site.CertificateObj.NotBefore < siteEntry.CertificateObj.NotBefore && siteEntry.IsValidEntry(false)))
											{
												sites[i] = siteEntry;
												sites[i].IsInvalidCert = false;
											}

											found = true;
											break;
										}
									}

									if (found)
									{
										continue;
									}

									if (!certIsValid)
									{
										// A failed chain forces Blocked unless the entry is
										// already Blocked or BlockedPermanently; the entry is
										// still kept so the address stays known.
										if (siteEntry.ApproveState != SiteApproveState.Blocked && siteEntry.ApproveState != SiteApproveState.BlockedPermanently)
										{
											siteEntry.ApproveState = SiteApproveState.Blocked;
										}

										siteEntry.IsInvalidCert = true;
										sites.Add(siteEntry);
									}
									else
									{
										sites.Add(siteEntry);
									}
								}
								catch (Exception e)
								{
									Log.Error("SiteDataManager.LoadSites(). Error: " + e);
								}
							}
						}

						return sites;
					}
					finally
					{
						mutex.ReleaseMutex();
					}
				}
			}

			return new List<SiteEntry>();
		}

		private static List<SiteEntry> LoadSitesInternal()
		{
			Log.Debug("SiteDataManager.LoadSitesInternal(). No user.");
			return LoadSitesInternal(string.Empty);
		}

		/// <summary>
		/// Writes an empty root, then turns off inherited rules, removes existing rules, grants
		/// full control only to the local Administrators group and SYSTEM, and makes Administrators
		/// the owner. Any failure is ignored, leaving the file's default permissions.
		/// </summary>
		private static void CreateDefaultDataFile()
		{
			File.WriteAllText(DataFilePath, "<root />");

			try
			{
				var fileInfo = new FileInfo(DataFilePath);
				var security = fileInfo.GetAccessControl();

				// Disable inheritance
				security.SetAccessRuleProtection(true, false);

				// Remove all existing access rules
				var accessRules = security.GetAccessRules(true, true, typeof(NTAccount));
				foreach (FileSystemAccessRule rule in accessRules)
				{
					security.RemoveAccessRule(rule);
				}

				security.AddAccessRule(new FileSystemAccessRule(GetLocalAdministratorsGroupName(), FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
				security.AddAccessRule(new FileSystemAccessRule(GetLocalSystemAccountName(), FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
				security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)));

				fileInfo.SetAccessControl(security);
			}
			catch
			{
				// ignored
			}
		}

		private static string GetLocalAdministratorsGroupName()
		{
			// Translating the well-known SID gives the account name in the system's own language.
			return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).ToString();
		}

		private static string GetLocalSystemAccountName()
		{
			return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount)).ToString();
		}
	}
}
