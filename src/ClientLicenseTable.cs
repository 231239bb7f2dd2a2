/*
 * Keeps an in-memory set of licences, loaded from JSON files in the per-user licence folder, with
 * at most one entry per product id and build type. Each load records the file's last-write time,
 * so ReloadLicenseByFileDate rereads a file only when it has changed since then. Every read and
 * write of the two collections goes through m_lock, and enumeration works on a snapshot copy.
 */
#pragma warning disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZooCommon;

namespace ZooClient
{
  class ClientLicenseTable : IEnumerable<ZooLicense>
  {
    readonly object m_lock = new object();
    readonly List<ZooLicense> m_licenses = new List<ZooLicense>();
    /// <summary>
    /// Maps each full file path to the UTC last-write time seen when it was loaded. An entry is
    /// added only after the file parses into a valid licence.
    /// </summary>
    readonly Dictionary<string, DateTime> m_file_dates = new Dictionary<string, DateTime>();

    public void LoadAllLicenses()
    {
      var folder = ZooClientSettings.LicenseFolder(true, false);
      if (!Directory.Exists(folder))
        return;
      // Check-out files come last, so they win over the licence file of the same product.
      foreach (var pattern in new[] { "*.lic", "*.lease", "*.checkout" })
      {
        foreach (var path in Directory.GetFiles(folder, pattern))
          LoadLicense(path);
      }
    }

    /// <summary>
    /// A read error, a parse failure or an invalid licence returns null and leaves the table
    /// unchanged. The file date is read before the content.
    /// </summary>
    ZooLicense LoadLicense(string path)
    {
      try
      {
        var date = File.GetLastWriteTimeUtc(path);
        var license = Json.CreateObject<ZooLicense>(File.ReadAllText(path));
        if (ZooLicense.IsNotValid(license))
          return null;
        lock (m_lock)
          m_file_dates[path] = date;
        ReplaceLicense(license);
        return license;
      }
      catch
      {
        return null;
      }
    }

    public ZooLicense ReloadLicenseByFileDate(string fileName)
    {
      var path = Path.Combine(ZooClientSettings.LicenseFolder(true, false), fileName);
      if (!File.Exists(path))
        return null;
      DateTime loaded;
      lock (m_lock)
        m_file_dates.TryGetValue(path, out loaded);
      // A path never loaded gives the default DateTime, so any existing file counts as newer and
      // is loaded. A file that is the same age or older returns null.
      if (File.GetLastWriteTimeUtc(path) <= loaded)
        return null;
      return LoadLicense(path);
    }

    static bool SameProduct(ZooLicense a, ZooLicense b)
    {
      return a.Header.ProductId == b.Header.ProductId && a.Header.BuildType == b.Header.BuildType;
    }

    public bool ReplaceLicense(ZooLicense license)
    {
      if (license == null)
        return false;
      lock (m_lock)
      {
        // Removing first and then adding keeps one entry per product and build type; the
        // replacement goes to the end of the list.
        m_licenses.RemoveAll(l => SameProduct(l, license));
        m_licenses.Add(license);
      }
      return true;
    }

    /// <summary>
    /// Returns the first match in list order, or null when nothing matches.
    /// </summary>
    ZooLicense Find(Func<ZooLicense, bool> match)
    {
      lock (m_lock)
        return m_licenses.FirstOrDefault(match);
    }

    public ZooLicense FindLicense(Guid productId, int buildType)
    {
      return Find(l => l.Header.ProductId == productId && (int)l.Header.BuildType == buildType);
    }

    public ZooLicense FindLicenseByProductId(Guid productId)
    {
      // Ignores build type, so when several build types of one product are loaded, the one
      // earliest in the list is returned.
      return Find(l => l.Header.ProductId == productId);
    }

    public ZooLicense FindLoanedOutLicense(Guid productId)
    {
      return Find(l => l.Header.ProductId == productId && l.Status.StateType == LicenseStateType.Network);
    }

    public ZooLicense FindCheckedOutLicense(Guid productId)
    {
      return Find(l => l.Header.ProductId == productId && l.Status.StateType == LicenseStateType.NetworkCheckedOut);
    }

    public void Remove(ZooLicense license)
    {
      RemoveLicense(license);
    }

    /// <summary>
    /// Removes entries by product and build type rather than by reference. Returns true only if at
    /// least one entry was removed.
    /// </summary>
    public bool RemoveLicense(ZooLicense license)
    {
      if (license == null)
        return false;
      lock (m_lock)
        return m_licenses.RemoveAll(l => SameProduct(l, license)) > 0;
    }

    public int LoanedOutLicenseCount()
    {
      lock (m_lock)
        return m_licenses.Count(l => l.Status.StateType == LicenseStateType.Network);
    }

    public int CheckedOutLicenseCount()
    {
      lock (m_lock)
        return m_licenses.Count(l => l.Status.StateType == LicenseStateType.NetworkCheckedOut);
    }

    public void Clear()
    {
      lock (m_lock)
      {
        m_licenses.Clear();
        m_file_dates.Clear();
      }
    }

    /// <summary>
    /// Enumerates a copy taken under the lock, so callers can loop without holding the lock while
    /// the table changes.
    /// </summary>
    public IEnumerator<ZooLicense> GetEnumerator()
    {
      lock (m_lock)
        return m_licenses.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
