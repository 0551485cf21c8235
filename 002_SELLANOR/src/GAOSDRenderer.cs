using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
