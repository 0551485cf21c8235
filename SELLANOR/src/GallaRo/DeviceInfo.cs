/*
 * Plain property bags describing a display device. DeviceInfo holds its PID, display name, LCD and
 * preview sizes, default frame rate, style, mode, target page and protocol. Per-page feature flags
 * are listed as DeviceChildInfo entries in Children. No defaults or checks are applied, so strings
 * stay null and integers stay zero until set.
 */
using System.Collections.Generic;

namespace GallaRo
{
    //每一頁支援功能
    public class DeviceChildInfo
	{
		//支援SVG
		public string Csvg { get; set; }

		//支援Note
		public string Cnote { get; set; }

		//支援User
		public string Cuser { get; set; }
	}


	//裝置資訊
	public class DeviceInfo
	{
        //PID
        public string PID { get; set; }

        //show脫的名稱
        public string Pname { get; set; }

        //支援SVG
        public string Psvg { get; set; }

        //預設解析度
        public string Resolution { get; set; }

        //發送LCD的解析度
        public int LCDWidth { get; set; }

        /// <summary>
        /// Paired with LCDWidth above; an integer pixel count, unlike the string Resolution.
        /// </summary>
        public int LCDHeight { get; set; }

        //預覽解析度
        public int PreviewWidth { get; set; }

        /// <summary>
        /// Paired with PreviewWidth as an integer size, separate from the LCD size.
        /// </summary>
        public int PreviewHeight { get; set; }

        //default FPS/hz
        public int DefaultFps { get; set; }

        //style：0：傳統，1：生產，2：9.16~16.9; 3～9.16~21.9；4～OP12~OP34動態KRU/Bypass
        public int Style { get; set; }

        //Mode：0:正常，1：激感

        public int Mode { get; set; }

        //要進哪一頁

        public string MainPageName { get; set; }

        //裝置協議
        public DeviceProtocol Protocol { get; set; }

        //全部支援
        public IReadOnlyList<DeviceChildInfo> Children { get; set; }
    }
}
