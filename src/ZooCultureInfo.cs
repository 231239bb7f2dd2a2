/*
 * Holds the interface culture, starting from the current UI culture; an LCID rejected with
 * ArgumentException leaves the previous culture unchanged.
 */
#pragma warning disable
using System;
using System.Globalization;

namespace ZooClient
{
  class ZooCultureInfo
  {
    CultureInfo m_culture = CultureInfo.CurrentUICulture;

    public int LCID => m_culture.LCID;

    public CultureInfo Culture => m_culture;

    public void SetCulture(int lcid)
    {
      try
      {
        m_culture = CultureInfo.GetCultureInfo(lcid);
      }
      catch (ArgumentException)
      {
      }
    }
  }
}
