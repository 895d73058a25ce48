using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DaldeVia.Data.IO;

namespace DaldeVia.Data
{
    /// <summary>
    /// An Image is stored as a PNG picture; null writes nothing.
    /// </summary>
    public class ImageValueType : AbstractValueType<Image>
    {
        public override Image FromStream(IStreamObject Source)
        {
            if (Source.Length < 1)
                return null;
            MemoryStream data = new MemoryStream();
            MemBuffer.SysCopyStreamUnSized(Source, new StreamCounterOverrider(data));
            data.Position = 0;
            return Image.FromStream(data);
        }

        public override void ToStream(IStreamObject Target, Image value)
        {
            if (value == null)
                return;
            using (MemoryStream data = new MemoryStream())
            {
                value.Save(data, ImageFormat.Png);
                Target.Write(data.GetBuffer(), 0, (int)data.Length);
            }
        }
    }
}
