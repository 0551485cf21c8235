/*
 * Newtonsoft fills these properties from the device's JSON by matching names without regard to
 * case. The nested product object goes into a private field, and only ProductId and OS read it
 * back out.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace MyClassLibrary.LCD
{
    /// <summary>
    /// The device information an LCD answers to "POST conn" (code 201), for example
    /// {"brightness":-1,"degree":0,"mode":32775,"osdState":0,"product":{"id":"907b","os":"AP"},
    ///  "space":-1,"version":{"app":null,"firmware":null,"hardware":null},"logo":0}.
    /// -1 means the device did not report the value.
    /// </summary>
    public class MyFWInfoData
    {
        public int Brightness { get; set; }
        public int Degree { get; set; }
        public int Mode { get; set; }
        public int OsdState { get; set; }
        public int Space { get; set; }
        public int Logo { get; set; }
        public int Timeout { get; set; }
        public string SN { get; set; }
        public string Attribute { get; set; }
        public VersionInfo Version { get; set; }

        /// <summary>
        /// JsonProperty lets Newtonsoft set this private field from the "product" key. A reply
        /// without that key leaves it null.
        /// </summary>
        [JsonProperty("product")]
        private ProductInfo product;

        // product.id 是十六進位字串（例如 "907b"）
        [JsonIgnore]
        public int ProductId
        {
            get
            {
                int id;
                // "907b" parses as 0x907B, which is 36987. A missing product, or an id that is not
                // hex, gives -1.
                if (product != null && int.TryParse(product.Id, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id))
                    return id;
                return -1;
            }
        }

        [JsonIgnore]
        public string OS
        {
            // Null when the reply had no product object.
            get { return product?.Os; }
        }

        private class ProductInfo
        {
            public string Id { get; set; }
            public string Os { get; set; }
        }
    }

    public class VersionInfo
    {
        public string App { get; set; }
        public string Firmware { get; set; }
        public string Hardware { get; set; }
    }
}
