using System;
using System.Drawing;
using System.Windows.Forms;
using PELDEBEX.Client.Framework.Business;

namespace PELDEBEX.Client.Icon;

public static class ControlIconList
{
    /// <summary>
    ///     16x16 icons, one per EntityType in enum order; blank placeholders for now.
    /// </summary>
    public static readonly ImageList ImageList = CreateImageList();

    private static ImageList CreateImageList()
    {
        var imageList = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
        foreach (var _ in Enum.GetValues(typeof(EntityType)))
        {
            imageList.Images.Add(new Bitmap(16, 16));
        }

        return imageList;
    }
}
