#pragma warning disable
using System.Drawing;

namespace ZooClient
{
  static class UIResources
  {
    // The avatar art is missing: a blank placeholder.
    internal static Image silhouette => new Bitmap(64, 64);
  }
}
