/*
 * Draws the title, value and unit text of up to four readouts, A to D, onto a System.Drawing
 * Graphics, with each font size taken from the FontSize of the matching WPF text block, scaled by
 * 80/96 and divided by the scale field. Every drawing method builds three Poppins fonts and
 * measures its strings on the same Graphics. It then works out an x and y for each line, draws the
 * lines in the readout's R, G, B colour from TR_CRE_INFO_TABLE and disposes the fonts.
 * pDraw_theme_6_4D and pDraw_theme_6_5D fill one layout struct from nLCDDisplayWidth and
 * nLCDDisplayHeight, then call the per-readout methods in the order A, C, D or A, B, C, D on that
 * shared struct. pDraw_theme_1_4D and pDraw_theme_3_4D take a TR_CRE_DRAW_4D filled by their
 * caller. The _Style field is read throughout: it sets wa and the column width, and in several
 * methods it replaces computed positions with fixed pixel offsets.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataTheme : UserControl
    {
        [Serializable()]
        public partial class ClassDisplay
        {
            /// <summary>
            /// A new ClassDisplay has Infor_No 0 and all four usrDataS slots null, so code reading
            /// it has to allow for any slot being unset.
            /// </summary>
            public int Infor_No { get; set; } = 0;
            public DataTheme.UsrDataS? usrDataS1 { get; set; } = null;
            public DataTheme.UsrDataS? usrDataS2 { get; set; } = null;
            public DataTheme.UsrDataS? usrDataS3 { get; set; } = null;
            public DataTheme.UsrDataS? usrDataS4 { get; set; } = null;
        }

        /// <summary>
        /// The four readouts of one frame: title, value and unit text of A to D, each with its
        /// colour as R, G and B from 0 to 255.
        /// </summary>
        private struct TR_CRE_INFO_TABLE
        {
            public string DTitA;
            public string DDatA;
            public string DUitA;
            public int Ra;
            public int Ga;
            public int Ba;
            public string DTitB;
            public string DDatB;
            public string DUitB;
            public int Rb;
            public int Gb;
            public int Bb;
            public string DTitC;
            public string DDatC;
            public string DUitC;
            public int Rc;
            public int Gc;
            public int Bc;
            public string DTitD;
            public string DDatD;
            public string DUitD;
            public int Rd;
            public int Gd;
            public int Bd;
        }

        /// <summary>
        /// Where readouts A and C are drawn: the Graphics of the frame, the box that centres each
        /// line and the canvas height that picks the rows; Xtxt1 to Xtxt3 are title, value, unit.
        /// </summary>
        private struct TR_CRE_DRAW_4D
        {
            /// <summary>
            /// Borrowed from the caller: the draw methods write onto it but never dispose it, and
            /// every measurement is taken with it, so widths match the surface drawn on.
            /// </summary>
            public System.Drawing.Graphics g;
            /// <summary>
            /// Only picks the row: readout A centres at canvasHeight/2 - canvasHeight/4 + 20 and C
            /// at canvasHeight/2 + canvasHeight/4, in integer division, so 480 gives 140 and 360,
            /// and 481 gives the same.
            /// </summary>
            public int canvasHeight;
            /// <summary>
            /// Each line's x is boxX + (boxWidth - its measured width)/2, truncated to int; with
            /// boxX 147, boxWidth 186 and a 100 px wide string that is 147 + 43 = 190.
            /// </summary>
            public int boxX;
            public int boxWidth;
            public string Atxt1;
            public string Atxt2;
            public string Atxt3;
            public string Ctxt1;
            public string Ctxt2;
            public string Ctxt3;
        }

        /// <summary>
        /// As TR_CRE_DRAW_4D for readouts A, C and D, with the canvas width and wa, the inset of the
        /// left and right columns from the canvas edge.
        /// </summary>
        private struct TR_CRE_DRAW_6_4D
        {
            public System.Drawing.Graphics g;
            /// <summary>
            /// Right-column methods place text against this edge: a column of width w ends at
            /// canvasWidth - wa, so with 480, w 186 and wa 36 its centre is 480 - 36 - 93 = 351.
            /// </summary>
            public int canvasWidth;
            public int canvasHeight;
            public int boxX;
            public int boxWidth;
            /// <summary>
            /// Set by pDraw_theme_6_4D to 36 for _Style 1, 3 and 9 and to 0 otherwise; added to
            /// left-column x and subtracted from right-column x.
            /// </summary>
            public int wa;
            public string Atxt1;
            public string Atxt2;
            public string Atxt3;
            public string Ctxt1;
            public string Ctxt2;
            public string Ctxt3;
            public string Dtxt1;
            public string Dtxt2;
            public string Dtxt3;
        }

        /// <summary>
        /// As TR_CRE_DRAW_6_4D for all four readouts A to D.
        /// </summary>
        private struct TR_CRE_DRAW
        {
            public System.Drawing.Graphics g;
            public int canvasWidth;
            public int canvasHeight;
            public int boxX;
            public int boxWidth;
            /// <summary>
            /// Same rule as in TR_CRE_DRAW_6_4D, set by pDraw_theme_6_5D; the four grid methods
            /// that read this struct have no fixed per-style positions, so wa and the column width
            /// are their only style inputs.
            /// </summary>
            public int wa;
            public string Atxt1;
            public string Atxt2;
            public string Atxt3;
            public string Btxt1;
            public string Btxt2;
            public string Btxt3;
            public string Ctxt1;
            public string Ctxt2;
            public string Ctxt3;
            public string Dtxt1;
            public string Dtxt2;
            public string Dtxt3;
        }
        /// <summary>
        /// Draws readout A as three centred lines, title above value above unit, in the upper part
        /// of the canvas in colour Ra, Ga, Ba; the caller must set g, boxX, boxWidth and
        /// canvasHeight, and _Style 1, 3, 4 and 9 move the rows onto a fixed centre of 140.
        /// </summary>
        void pDraw_theme_1_4D(ref TR_CRE_INFO_TABLE aRefData, ref TR_CRE_DRAW_4D aRefDraw)
        {
            // Font sizes are read from the WPF text blocks on each call, so a size change there
            // shows in the next frame drawn.
            double ori_Data1_4ATexTitle = Data1_4ATexTitle.FontSize;
            double ori_Data1_4ATexData = Data1_4ATexData.FontSize;
            double ori_Data1_4ATexDataUnit = Data1_4ATexDataUnit.FontSize;

            // WPF size times 80/96, then divided by scale: a FontSize of 48 with scale 1 gives 40.
            // A scale or FontSize of 0 gives a size that the Font constructor rejects with
            // ArgumentException.
            float Data1_4ATexDataSizeScaled = Convert.ToSingle(ori_Data1_4ATexData / 96 * 80f / scale);
            float Data1_4ATexDataUnitSizeScaled = Convert.ToSingle(ori_Data1_4ATexDataUnit / 96 * 80f / scale);
            float Data1_4ATexTitleSizeScaled = Convert.ToSingle(ori_Data1_4ATexTitle / 96 * 80f / scale);

            // Fonts live only for this call; if the Poppins family is not installed, GDI+
            // substitutes another family and all measurements below follow that family.
            var myFont4ATe1 = new System.Drawing.Font("Poppins", Data1_4ATexTitleSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4ATe2 = new System.Drawing.Font("Poppins", Data1_4ATexDataSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4ATe3 = new System.Drawing.Font("Poppins", Data1_4ATexDataUnitSizeScaled, System.Drawing.FontStyle.Regular);

            // Heights are taken as fractions: the title counts 1/1.5 of its measured height, and
            // the value and unit count half of theirs, because y is worked out around a centre
            // line.
            System.Drawing.SizeF size1 = aRefDraw.g.MeasureString(aRefDraw.Atxt1, myFont4ATe1);
            float textWidth1 = size1.Width; // In pixels
            float textHeight1 = (float)(size1.Height / 1.5);  // In pixels

            System.Drawing.SizeF size2 = aRefDraw.g.MeasureString(aRefDraw.Atxt2, myFont4ATe2);
            float textWidth2 = size2.Width; // In pixels
            float textHeight2 = size2.Height / 2f;  // In pixels

            System.Drawing.SizeF size3 = aRefDraw.g.MeasureString(aRefDraw.Atxt3, myFont4ATe3);
            float textWidth3 = size3.Width; // In pixels
            float textHeight3 = size3.Height / 2f;  // In pixels

            // Centres each line in the box: with boxX 147 and boxWidth 186, a 120 px value gives
            // 147 + (186 - 120)/2 = 180.
            int boxCenterX1 = aRefDraw.boxX + (aRefDraw.boxWidth - (int)aRefDraw.g.MeasureString(aRefDraw.Atxt1, myFont4ATe1).Width) / 2;
            int boxCenterX2 = aRefDraw.boxX + (aRefDraw.boxWidth - (int)aRefDraw.g.MeasureString(aRefDraw.Atxt2, myFont4ATe2).Width) / 2;
            int boxCenterX3 = aRefDraw.boxX + (aRefDraw.boxWidth - (int)aRefDraw.g.MeasureString(aRefDraw.Atxt3, myFont4ATe3).Width) / 2;

            // Upper row centre, 140 for canvasHeight 480; with measured heights 30, 60 and 24 for
            // title, value and unit this gives y2 = 140 - 30 = 110, y1 = 110 - 20 - 12 = 78 and y3
            // = 140 + 30 - 12 + 12 = 170.
            int centerY = aRefDraw.canvasHeight / 2 - aRefDraw.canvasHeight / 4 + 20;
            int y2 = (int)(centerY - textHeight2);
            int y1 = (int)(y2 - textHeight1 - 12);
            int y3 = (int)(centerY + textHeight2 - textHeight3 + 12);

            //Disply Style에 따라 폰트크기가 중앙에서 벗어나는 현상을 개선.
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                // Fixed centre 140 instead of the canvas-derived one; the title now counts half
                // its height and the gaps become 20 above and -10 below, so heights 30, 60 and 24
                // give y1 75, y2 110 and y3 160.
                int boxY = 140;
                textHeight1 = size1.Height / 2f;  // In pixels
                y2 = (int)(boxY - textHeight2);
                y1 = (int)(y2 - textHeight1 - 20);
                y3 = (int)(boxY + textHeight2 - 10);
            }
            else if (_Style == 4)
            {
                // _Style 4 takes exactly the same positions as the branch above, but as a separate
                // case, so editing one leaves the other unchanged.
                int boxY = 140;
                textHeight1 = size1.Height / 2f;  // In pixels
                y2 = (int)(boxY - textHeight2);
                y1 = (int)(y2 - textHeight1 - 20);
                y3 = (int)(boxY + textHeight2 - 10);
            }


            // Each line gets its own SolidBrush from the readout colour; Color.FromArgb throws
            // ArgumentException if Ra, Ga or Ba is outside 0 to 255.
            aRefDraw.g.DrawString(aRefDraw.Atxt1, myFont4ATe1, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Ra, aRefData.Ga, aRefData.Ba)), boxCenterX1, y1);
            aRefDraw.g.DrawString(aRefDraw.Atxt2, myFont4ATe2, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Ra, aRefData.Ga, aRefData.Ba)), boxCenterX2, y2);
            aRefDraw.g.DrawString(aRefDraw.Atxt3, myFont4ATe3, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Ra, aRefData.Ga, aRefData.Ba)), boxCenterX3, y3);


            myFont4ATe1.Dispose();
            myFont4ATe2.Dispose();
            myFont4ATe3.Dispose();
        }

        /// <summary>
        /// Mirror of pDraw_theme_1_4D for readout C in the lower part of the canvas, coloured Rc,
        /// Gc, Bc; only the centre line and the fixed style centre differ.
        /// </summary>
        void pDraw_theme_3_4D(ref TR_CRE_INFO_TABLE aRefData, ref TR_CRE_DRAW_4D aRefDraw)
        {
            double ori_Data1_4CTexTitle = Data1_4CTexTitle.FontSize;
            double ori_Data1_4CTexData = Data1_4CTexData.FontSize;
            double ori_Data1_4CTexDataUnit = Data1_4CTexDataUnit.FontSize;

            float Data1_4CTexDataSizeScaled = Convert.ToSingle(ori_Data1_4CTexData / 96 * 80f / scale);
            float Data1_4CTexDataUnitSizeScaled = Convert.ToSingle(ori_Data1_4CTexDataUnit / 96 * 80f / scale);
            float Data1_4CTexTitleSizeScaled = Convert.ToSingle(ori_Data1_4CTexTitle / 96 * 80f / scale);

            var myFont4CTe1 = new System.Drawing.Font("Poppins", Data1_4CTexTitleSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4CTe2 = new System.Drawing.Font("Poppins", Data1_4CTexDataSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4CTe3 = new System.Drawing.Font("Poppins", Data1_4CTexDataUnitSizeScaled, System.Drawing.FontStyle.Regular);

            System.Drawing.SizeF size1 = aRefDraw.g.MeasureString(aRefDraw.Ctxt1, myFont4CTe1);
            float textWidth1 = size1.Width; // In pixels
            float textHeight1 = (float)(size1.Height / 1.5);  // In pixels

            System.Drawing.SizeF size2 = aRefDraw.g.MeasureString(aRefDraw.Ctxt2, myFont4CTe2);
            float textWidth2 = size2.Width; // In pixels
            float textHeight2 = size2.Height / 2f;  // In pixels

            System.Drawing.SizeF size3 = aRefDraw.g.MeasureString(aRefDraw.Ctxt3, myFont4CTe3);
            float textWidth3 = size3.Width; // In pixels
            float textHeight3 = size3.Height / 2f;  // In pixels

            int boxCenterX1 = aRefDraw.boxX + (aRefDraw.boxWidth - (int)aRefDraw.g.MeasureString(aRefDraw.Ctxt1, myFont4CTe1).Width) / 2;
            int boxCenterX2 = aRefDraw.boxX + (aRefDraw.boxWidth - (int)aRefDraw.g.MeasureString(aRefDraw.Ctxt2, myFont4CTe2).Width) / 2;
            int boxCenterX3 = aRefDraw.boxX + (aRefDraw.boxWidth - (int)aRefDraw.g.MeasureString(aRefDraw.Ctxt3, myFont4CTe3).Width) / 2;

            // Lower row centre: with canvasHeight 480 this is 240 + 120 = 360, and the same value,
            // title and unit stacking with 12 px gaps as for readout A applies around it.
            int centerY = (aRefDraw.canvasHeight / 2 + aRefDraw.canvasHeight / 4);
            int y2 = (int)(centerY - textHeight2);
            int y1 = (int)(y2 - textHeight1 - 12);
            int y3 = (int)(centerY + textHeight2 - textHeight3 + 12);

            //Disply Style에 따라 폰트크기가 중앙에서 벗어나는 현상을 개선.
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                // Fixed centre 358 for these styles; heights 30, 60 and 24 give y1 293, y2 328 and
                // y3 378.
                int boxY = 358;
                textHeight1 = size1.Height / 2f;  // In pixels
                y2 = (int)(boxY - textHeight2);
                y1 = (int)(y2 - textHeight1 - 20);
                y3 = (int)(boxY + textHeight2 - 10);
            }
            else if (_Style == 4)
            {
                int boxY = 358;
                textHeight1 = size1.Height / 2f;  // In pixels
                y2 = (int)(boxY - textHeight2);
                y1 = (int)(y2 - textHeight1 - 20);
                y3 = (int)(boxY + textHeight2 - 10);
            }

            // Color.FromArgb throws ArgumentException if Rc, Gc or Bc is outside 0 to 255.
            aRefDraw.g.DrawString(aRefDraw.Ctxt1, myFont4CTe1, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rc, aRefData.Gc, aRefData.Bc)), boxCenterX1, y1);
            aRefDraw.g.DrawString(aRefDraw.Ctxt2, myFont4CTe2, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rc, aRefData.Gc, aRefData.Bc)), boxCenterX2, y2);
            aRefDraw.g.DrawString(aRefDraw.Ctxt3, myFont4CTe3, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rc, aRefData.Gc, aRefData.Bc)), boxCenterX3, y3);

            myFont4CTe1.Dispose();
            myFont4CTe2.Dispose();
            myFont4CTe3.Dispose();
        }
        /// <summary>
        /// Lays out three readouts in one TR_CRE_DRAW_6_4D: A centred at the top, C lower left and
        /// D lower right, or all three stacked at fixed left positions for _Style 1, 2, 3, 4 and 9.
        /// The struct is filled from the display size and the info table, then passed by ref to the
        /// A, C and D methods in that order.
        /// </summary>
        void pDraw_theme_6_4D(System.Drawing.Graphics g, ref TR_CRE_INFO_TABLE aRefData)
        {
            TR_CRE_DRAW_6_4D bInfo = new TR_CRE_DRAW_6_4D();
            bInfo.g = g;

            // Called for the A, C and D data and unit pairs, with 0 as the last argument, before
            // any column method reads their font sizes.
            AlignUnitTextBlock(Data1_4ATexData, Data1_4ATexDataUnit, 0);
            AlignUnitTextBlock(Data1_4CTexData, Data1_4CTexDataUnit, 0);
            AlignUnitTextBlock(Data1_4DTexData, Data1_4DTexDataUnit, 0);

            //wa
            //0 : 박스기준 중앙 In 그룹
            //36 : 박스기준 canvasX 중앙 In 그룹

            bInfo.canvasWidth = nLCDDisplayWidth;
            // The canvas is the whole display, so canvasX and canvasY below come out as 0 and boxX
            // reduces to (nLCDDisplayWidth - 186)/2, for example 147 for a width of 480.
            bInfo.canvasHeight = nLCDDisplayHeight;

            // 박스 크기 (예시: 가로 186px, 세로 186px)
            bInfo.boxWidth = 186; // 가로 크기
            int boxHeight1 = 186; // 세로 크기

            // 캔버스의 시작 좌표를 계산
            int canvasX = (nLCDDisplayWidth - bInfo.canvasWidth) / 2;
            int canvasY = (nLCDDisplayHeight - bInfo.canvasHeight) / 2;

            // 박스의 중앙 좌표 계산
            bInfo.boxX = canvasX + (bInfo.canvasWidth - bInfo.boxWidth) / 2;
            int boxY1 = canvasY + (bInfo.canvasHeight - boxHeight1) / 2; // 세로 중앙

            // The column methods read the text only from bInfo and the colours only from aRefData,
            // so both must be filled before the calls below.
            bInfo.Atxt1 = aRefData.DTitA;  // 첫 줄 텍스트
            bInfo.Atxt2 = aRefData.DDatA;  // 두 번째 줄 텍스트
            bInfo.Atxt3 = aRefData.DUitA;  // 세 번째 줄 텍스트
            bInfo.Ctxt1 = aRefData.DTitC;  // 첫 줄 텍스트
            bInfo.Ctxt2 = aRefData.DDatC;  // 두 번째 줄 텍스트
            bInfo.Ctxt3 = aRefData.DUitC;  // 세 번째 줄 텍스트
            bInfo.Dtxt1 = aRefData.DTitD;  // 첫 줄 텍스트
            bInfo.Dtxt2 = aRefData.DDatD;  // 두 번째 줄 텍스트
            bInfo.Dtxt3 = aRefData.DUitD;  // 세 번째 줄 텍스트

            // wa starts at 0 and becomes 36 only for _Style 1, 3 and 9; _Style 4 keeps 0.
            bInfo.wa = 0;
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                bInfo.wa = 36;
            }

            // All three calls share bInfo and aRefData by ref and none of them changes either, so
            // the order only decides which text is painted over which where lines overlap.
            this.pDrawThread_theme_4A_6_4D(ref aRefData, ref bInfo);
            this.pDrawThread_theme_4C_6_4D(ref aRefData, ref bInfo);
            this.pDrawThread_theme_4D_6_4D(ref aRefData, ref bInfo);

        }
        /// <summary>
        /// Draws readout A for the three-readout layout: by default centred in the box on the upper
        /// row, or for _Style 1, 2, 3, 4 and 9 at fixed left positions with the unit placed beside
        /// the value.
        /// </summary>
        private void pDrawThread_theme_4A_6_4D(ref TR_CRE_INFO_TABLE aRefData, ref TR_CRE_DRAW_6_4D aRefDraw)
        {
            double ori_Data1_4ATexTitle = Data1_4ATexTitle.FontSize;
            double ori_Data1_4ATexData = Data1_4ATexData.FontSize;
            double ori_Data1_4ATexDataUnit = Data1_4ATexDataUnit.FontSize;

            float Data1_4TexDataSizeScaled = Convert.ToSingle(ori_Data1_4ATexData / 96 * 80 / scale);
            float Data1_4TexDataUnitSizeScaled = Convert.ToSingle(ori_Data1_4ATexDataUnit / 96 * 80 / scale);
            float Data1_4TexTitleSizeScaled = Convert.ToSingle(ori_Data1_4ATexTitle / 96 * 80 / scale);

            // Same size rule as pDraw_theme_1_4D written with an integer 80; FontSize is a double,
            // so the result is the same.
            var myFont4ATe1 = new System.Drawing.Font("Poppins", Data1_4TexTitleSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4ATe2 = new System.Drawing.Font("Poppins", Data1_4TexDataSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4ATe3 = new System.Drawing.Font("Poppins", Data1_4TexDataUnitSizeScaled, System.Drawing.FontStyle.Regular);

            System.Drawing.SizeF size1 = aRefDraw.g.MeasureString(aRefDraw.Atxt1, myFont4ATe1);
            float textWidth1 = size1.Width; // In pixels
            float textHeight1 = (float)(size1.Height / 1.5);  // In pixels

            System.Drawing.SizeF size2 = aRefDraw.g.MeasureString(aRefDraw.Atxt2, myFont4ATe2);
            float textWidth2 = size2.Width; // In pixels
            float textHeight2 = size2.Height / 2f;  // In pixels

            System.Drawing.SizeF size3 = aRefDraw.g.MeasureString(aRefDraw.Atxt3, myFont4ATe3);
            float textWidth3 = size3.Width; // In pixels
            float textHeight3 = size3.Height / 2f;  // In pixels

            // Default x centres each line in the box that starts at boxX, and pDraw_theme_6_4D
            // centres that box on the display.
            int textX1 = aRefDraw.boxX + (aRefDraw.boxWidth - (int)aRefDraw.g.MeasureString(aRefDraw.Atxt1, myFont4ATe1).Width) / 2 + 0;
            int textX2 = aRefDraw.boxX + (aRefDraw.boxWidth - (int)aRefDraw.g.MeasureString(aRefDraw.Atxt2, myFont4ATe2).Width) / 2 + 0;
            int textX3 = aRefDraw.boxX + (aRefDraw.boxWidth - (int)aRefDraw.g.MeasureString(aRefDraw.Atxt3, myFont4ATe3).Width) / 2 + 0;



            // Default rows drop the 12 px gaps of pDraw_theme_1_4D: canvasHeight 480 with heights
            // 30, 60 and 24 gives y2 110, y1 90 and y3 158.
            int centerY = aRefDraw.canvasHeight / 2 - aRefDraw.canvasHeight / 4 + 20;
            int y2 = (int)(centerY - textHeight2);
            int y1 = (int)(y2 - textHeight1);
            int y3 = (int)(centerY + textHeight2 - textHeight3);

            // From here the heights hold full measured values; only the style branches below use
            // them, after the default rows were already worked out from the fractions.
            textHeight1 = size1.Height;

            textHeight2 = size2.Height;

            textHeight3 = size3.Height;
            //wa
            //0 : 박스기준 중앙 In 그룹
            //36 : 박스기준 canvasX 중앙 In 그룹

            //Disply Style에 따라 폰트크기가 중앙에서 벗어나는 현상을 개선.
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                // Title at x 54 and value at x 44, with the unit starting right after the value's
                // measured width, so a 100 px wide value puts the unit at 144.
                textX1 = 36 + 18;
                textX2 = 36 + 8;
                textX3 = textX2 + (int)textWidth2;

                // Value top fixed at 75; the title sits its full height above it, and the unit's
                // bottom lies 20 px above the value's bottom, so heights 30, 60 and 24 give y1 45
                // and y3 91.
                y2 = 75;
                y1 = (int)(y2 - textHeight1);
                y3 = (int)(y2 + textHeight2 - textHeight3 - 20);
            }
            else if (_Style == 2)
            {
                // _Style 2 uses the same rows but sits further left, with the title at 30 and the
                // value at 15.
                textX1 = 30;
                textX2 = 15;
                textX3 = textX2 + (int)textWidth2;
                y2 = 75;
                y1 = (int)(y2 - textHeight1);
                y3 = (int)(y2 + textHeight2 - textHeight3 - 20);
            }
            else if (_Style == 4)
            {
                // Same positions as _Style 1, 3 and 9, kept as a separate case.
                textX1 = 36 + 18;
                textX2 = 36 + 8;
                textX3 = textX2 + (int)textWidth2;
                y2 = 75;
                y1 = (int)(y2 - textHeight1);
                y3 = (int)(y2 + textHeight2 - textHeight3 - 20);
            }


            aRefDraw.g.DrawString(aRefDraw.Atxt1, myFont4ATe1, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Ra, aRefData.Ga, aRefData.Ba)), textX1, y1);
            aRefDraw.g.DrawString(aRefDraw.Atxt2, myFont4ATe2, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Ra, aRefData.Ga, aRefData.Ba)), textX2, y2);
            aRefDraw.g.DrawString(aRefDraw.Atxt3, myFont4ATe3, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Ra, aRefData.Ga, aRefData.Ba)), textX3, y3);

            myFont4ATe1.Dispose();
            myFont4ATe2.Dispose();
            myFont4ATe3.Dispose();
        }
        /// <summary>
        /// Draws readout C for the three-readout layout: by default in a left column on the lower
        /// row, or for _Style 1, 2, 3, 4 and 9 at fixed left positions with the value top at 217.
        /// </summary>
        private void pDrawThread_theme_4C_6_4D(ref TR_CRE_INFO_TABLE aRefData, ref TR_CRE_DRAW_6_4D aRefDraw)
        {
            double ori_Data1_4CTexTitle = Data1_4CTexTitle.FontSize;
            double ori_Data1_4CTexData = Data1_4CTexData.FontSize;
            double ori_Data1_4CTexDataUnit = Data1_4CTexDataUnit.FontSize;

            float Data1_4TexDataSizeScaled = Convert.ToSingle(ori_Data1_4CTexData / 96 * 80 / scale);
            float Data1_4TexDataUnitSizeScaled = Convert.ToSingle(ori_Data1_4CTexDataUnit / 96 * 80 / scale);
            float Data1_4TexTitleSizeScaled = Convert.ToSingle(ori_Data1_4CTexTitle / 96 * 80 / scale);

            var myFont4CTe1 = new System.Drawing.Font("Poppins", Data1_4TexTitleSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4CTe2 = new System.Drawing.Font("Poppins", Data1_4TexDataSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4CTe3 = new System.Drawing.Font("Poppins", Data1_4TexDataUnitSizeScaled, System.Drawing.FontStyle.Regular);

            System.Drawing.SizeF size1 = aRefDraw.g.MeasureString(aRefDraw.Ctxt1, myFont4CTe1);
            System.Drawing.SizeF size2 = aRefDraw.g.MeasureString(aRefDraw.Ctxt2, myFont4CTe2);
            System.Drawing.SizeF size3 = aRefDraw.g.MeasureString(aRefDraw.Ctxt3, myFont4CTe3);
            float textWidth1 = size1.Width; // In pixels
            float textHeight1 = (float)(size1.Height / 1.5);  // In pixels

            float textWidth2 = size2.Width; // In pixels
            float textHeight2 = size2.Height / 2;  // In pixels

            float textWidth3 = size3.Width; // In pixels
            float textHeight3 = size3.Height / 2;  // In pixels
            int textX1 = (int)(((aRefDraw.boxWidth - textWidth1) / 2) + 36);
            int textX2 = (int)(((aRefDraw.boxWidth - textWidth2) / 2) + 36);
            int textX3 = (int)(((aRefDraw.boxWidth - textWidth3) / 2) + 36);
            // The column is as wide as the widest of the three lines, so that line starts exactly
            // at wa; _Style 1, 3 and 9 use a fixed 186 instead.
            float maxWidths = Math.Max(textWidth1, Math.Max(textWidth2, textWidth3));
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                maxWidths = 186;
            }

            // Centres each line in that column: widths 80, 120 and 40 with wa 0 give x 20, 0 and
            // 40. With the fixed 186 and wa 36, a 100 px line starts at 79, and a line wider than
            // 186 starts left of wa.
            textX1 = (int)((maxWidths - textWidth1) / 2) + aRefDraw.wa;
            textX2 = (int)((maxWidths - textWidth2) / 2) + aRefDraw.wa;
            textX3 = (int)((maxWidths - textWidth3) / 2) + aRefDraw.wa;

            // Lower row as in pDraw_theme_3_4D but without the 12 px gaps: canvasHeight 480 with
            // heights 30, 60 and 24 gives y2 330, y1 310 and y3 378.
            int centerY = (aRefDraw.canvasHeight / 2 + aRefDraw.canvasHeight / 4);
            int y2 = (int)(centerY - textHeight2);
            int y1 = (int)(y2 - textHeight1);
            int y3 = (int)(centerY + textHeight2 - textHeight3);

            textHeight1 = size1.Height;
            textHeight2 = size2.Height;
            textHeight3 = size3.Height;


            //Disply Style에 따라 폰트크기가 중앙에서 벗어나는 현상을 개선.
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                // These styles replace the column x above with the same left offsets as readout A,
                // so C is stacked under A.
                textX1 = 36 + 18;
                textX2 = 36 + 8;
                textX3 = textX2 + (int)textWidth2;

                // Value top fixed at 217, with title and unit placed from it as for readout A:
                // heights 30, 60 and 24 give y1 187 and y3 233.
                y2 = 217;
                y1 = (int)(y2 - textHeight1);
                y3 = (int)(y2 + textHeight2 - textHeight3 - 20);
            }
            else if (_Style == 2)
            {
                textX1 = 30;
                textX2 = 15;
                textX3 = textX2 + (int)textWidth2;

                y2 = 217;
                y1 = (int)(y2 - textHeight1);
                y3 = (int)(y2 + textHeight2 - textHeight3 - 20);
            }
            else if (_Style == 4)
            {
                textX1 = 36 + 18;
                textX2 = 36 + 8;
                textX3 = textX2 + (int)textWidth2;

                y2 = 217;
                y1 = (int)(y2 - textHeight1);
                y3 = (int)(y2 + textHeight2 - textHeight3 - 20);
            }

            aRefDraw.g.DrawString(aRefDraw.Ctxt1, myFont4CTe1, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rc, aRefData.Gc, aRefData.Bc)), textX1, y1);
            aRefDraw.g.DrawString(aRefDraw.Ctxt2, myFont4CTe2, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rc, aRefData.Gc, aRefData.Bc)), textX2, y2);
            aRefDraw.g.DrawString(aRefDraw.Ctxt3, myFont4CTe3, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rc, aRefData.Gc, aRefData.Bc)), textX3, y3);

            myFont4CTe1.Dispose();
            myFont4CTe2.Dispose();
            myFont4CTe3.Dispose();
        }
        /// <summary>
        /// Draws readout D for the three-readout layout: by default in a right column on the lower
        /// row, or for _Style 1, 2, 3, 4 and 9 at the same fixed left offsets as A and C with the
        /// value top at 361, so all three form one left stack.
        /// </summary>
        private void pDrawThread_theme_4D_6_4D(ref TR_CRE_INFO_TABLE aRefData, ref TR_CRE_DRAW_6_4D aRefDraw)
        {
            double ori_Data1_4DTexTitle = Data1_4DTexTitle.FontSize;
            double ori_Data1_4DTexData = Data1_4DTexData.FontSize;
            double ori_Data1_4DTexDataUnit = Data1_4DTexDataUnit.FontSize;

            float Data1_4TexDataSizeScaled = Convert.ToSingle(ori_Data1_4DTexData / 96 * 80 / scale);
            float Data1_4TexDataUnitSizeScaled = Convert.ToSingle(ori_Data1_4DTexDataUnit / 96 * 80 / scale);
            float Data1_4TexTitleSizeScaled = Convert.ToSingle(ori_Data1_4DTexTitle / 96 * 80 / scale);

            var myFont4DTe1 = new System.Drawing.Font("Poppins", Data1_4TexTitleSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4DTe2 = new System.Drawing.Font("Poppins", Data1_4TexDataSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4DTe3 = new System.Drawing.Font("Poppins", Data1_4TexDataUnitSizeScaled, System.Drawing.FontStyle.Regular);

            System.Drawing.SizeF size1 = aRefDraw.g.MeasureString(aRefDraw.Dtxt1, myFont4DTe1);
            System.Drawing.SizeF size2 = aRefDraw.g.MeasureString(aRefDraw.Dtxt2, myFont4DTe2);
            System.Drawing.SizeF size3 = aRefDraw.g.MeasureString(aRefDraw.Dtxt3, myFont4DTe3);
            float textWidth1 = size1.Width; // In pixels
            float textHeight1 = (float)(size1.Height / 1.5);  // In pixels

            float textWidth2 = size2.Width; // In pixels
            float textHeight2 = size2.Height / 2;  // In pixels

            float textWidth3 = size3.Width; // In pixels
            float textHeight3 = size3.Height / 2;  // In pixels
            // Same column-width rule as readout C; with a measured width, the widest line of D
            // ends exactly at canvasWidth - wa.
            float maxWidths = Math.Max(textWidth1, Math.Max(textWidth2, textWidth3));
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                maxWidths = 186;
            }

            int textX1 = (int)(aRefDraw.canvasWidth - 36 - aRefDraw.boxWidth / 2 - textWidth1 / 2);
            int textX2 = (int)(aRefDraw.canvasWidth - 36 - aRefDraw.boxWidth / 2 - textWidth2 / 2);
            int textX3 = (int)(aRefDraw.canvasWidth - 36 - aRefDraw.boxWidth / 2 - textWidth3 / 2);

            // Right column centred on canvasWidth - maxWidths/2 - wa: with canvasWidth 480, wa 0
            // and widths 80, 120 and 40, the lines start at 380, 360 and 400 and all share the
            // centre 420.
            textX1 = (int)(aRefDraw.canvasWidth - ((maxWidths + textWidth1) / 2)) - aRefDraw.wa;
            textX2 = (int)(aRefDraw.canvasWidth - ((maxWidths + textWidth2) / 2)) - aRefDraw.wa;
            textX3 = (int)(aRefDraw.canvasWidth - ((maxWidths + textWidth3) / 2)) - aRefDraw.wa;
            // Same lower row as readout C, so by default C and D get the same y values when their
            // line heights match.
            int centerY = (aRefDraw.canvasHeight / 2 + aRefDraw.canvasHeight / 4);
            int y2 = (int)(centerY - textHeight2);
            int y1 = (int)(y2 - textHeight1);
            int y3 = (int)(centerY + textHeight2 - textHeight3);

            textHeight1 = size1.Height;
            textHeight2 = size2.Height;
            textHeight3 = size3.Height;

            //Disply Style에 따라 폰트크기가 중앙에서 벗어나는 현상을 개선.
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                textX1 = 36 + 18;
                textX2 = 36 + 8;
                textX3 = textX2 + (int)textWidth2;

                // Value top fixed at 361: heights 30, 60 and 24 give y1 331 and y3 377.
                y2 = 361;
                y1 = (int)(y2 - textHeight1);
                y3 = (int)(y2 + textHeight2 - textHeight3 - 20);
            }
            else if (_Style == 2)
            {
                textX1 = 30;
                textX2 = 15;
                textX3 = textX2 + (int)textWidth2;

                y2 = 361;
                y1 = (int)(y2 - textHeight1);
                y3 = (int)(y2 + textHeight2 - textHeight3 - 20);
            }
            else if (_Style == 4)
            {
                textX1 = 36 + 18;
                textX2 = 36 + 8;
                textX3 = textX2 + (int)textWidth2;

                y2 = 361;
                y1 = (int)(y2 - textHeight1);
                y3 = (int)(y2 + textHeight2 - textHeight3 - 20);
            }

            // Color.FromArgb throws ArgumentException if Rd, Gd or Bd is outside 0 to 255.
            aRefDraw.g.DrawString(aRefDraw.Dtxt1, myFont4DTe1, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rd, aRefData.Gd, aRefData.Bd)), textX1, y1);
            aRefDraw.g.DrawString(aRefDraw.Dtxt2, myFont4DTe2, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rd, aRefData.Gd, aRefData.Bd)), textX2, y2);
            aRefDraw.g.DrawString(aRefDraw.Dtxt3, myFont4DTe3, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rd, aRefData.Gd, aRefData.Bd)), textX3, y3);

            myFont4DTe1.Dispose();
            myFont4DTe2.Dispose();
            myFont4DTe3.Dispose();
        }
        /// <summary>
        /// Lays out all four readouts as a two-by-two grid, with A upper left, B upper right, C
        /// lower left and D lower right. It fills one TR_CRE_DRAW from the display size and the
        /// info table and passes it by ref to the A, B, C and D methods in that order. Unlike
        /// pDraw_theme_6_4D, it makes no AlignUnitTextBlock calls, and its cell methods have no
        /// fixed per-style positions.
        /// </summary>
        void pDraw_theme_6_5D(System.Drawing.Graphics g, ref TR_CRE_INFO_TABLE aRefData)
        {
            TR_CRE_DRAW bInfo = new TR_CRE_DRAW();
            bInfo.g = g;

            //wa
            //0 : 박스기준 중앙 In 그룹
            //36 : 박스기준 canvasX 중앙 In 그룹

            bInfo.canvasWidth = nLCDDisplayWidth;
            // As in pDraw_theme_6_4D, the canvas is the whole display, so canvasX and canvasY
            // below are 0.
            bInfo.canvasHeight = nLCDDisplayHeight;

            // 박스 크기 (예시: 가로 186px, 세로 186px)
            bInfo.boxWidth = 186; // 가로 크기
            int boxHeight1 = 186; // 세로 크기

            // 캔버스의 시작 좌표를 계산
            int canvasX = (nLCDDisplayWidth - bInfo.canvasWidth) / 2;
            int canvasY = (nLCDDisplayHeight - bInfo.canvasHeight) / 2;

            // 박스의 중앙 좌표 계산
            bInfo.boxX = canvasX + (bInfo.canvasWidth - bInfo.boxWidth) / 2;
            int boxY1 = canvasY + (bInfo.canvasHeight - boxHeight1) / 2; // 세로 중앙

            // All twelve strings are copied, B included, because TR_CRE_DRAW carries every
            // readout.
            bInfo.Atxt1 = aRefData.DTitA;  // 첫 줄 텍스트
            bInfo.Atxt2 = aRefData.DDatA;  // 두 번째 줄 텍스트
            bInfo.Atxt3 = aRefData.DUitA;  // 세 번째 줄 텍스트
            bInfo.Btxt1 = aRefData.DTitB;  // 첫 줄 텍스트
            bInfo.Btxt2 = aRefData.DDatB;  // 두 번째 줄 텍스트
            bInfo.Btxt3 = aRefData.DUitB;  // 세 번째 줄 텍스트
            bInfo.Ctxt1 = aRefData.DTitC;  // 첫 줄 텍스트
            bInfo.Ctxt2 = aRefData.DDatC;  // 두 번째 줄 텍스트
            bInfo.Ctxt3 = aRefData.DUitC;  // 세 번째 줄 텍스트
            bInfo.Dtxt1 = aRefData.DTitD;  // 첫 줄 텍스트
            bInfo.Dtxt2 = aRefData.DDatD;  // 두 번째 줄 텍스트
            bInfo.Dtxt3 = aRefData.DUitD;  // 세 번째 줄 텍스트

            // Same wa rule as pDraw_theme_6_4D; here a wa of 36 for _Style 1, 3 and 9 does move
            // both columns 36 px in from the edges, as no later branch replaces x.
            bInfo.wa = 0;
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                bInfo.wa = 36;
            }

            // None of the four calls changes bInfo or aRefData, so the order matters only where
            // drawn text overlaps.
            this.pDrawThread_theme_4A6D(ref aRefData, ref bInfo);
            this.pDrawThread_theme_4B6D(ref aRefData, ref bInfo);
            this.pDrawThread_theme_4C6D(ref aRefData, ref bInfo);
            this.pDrawThread_theme_4D6D(ref aRefData, ref bInfo);

        }
        /// <summary>
        /// Upper-left cell: each line is centred in a left column as wide as the widest line, or
        /// 186 for _Style 1, 3 and 9, starting wa from the left edge on the upper row.
        /// </summary>
        private void pDrawThread_theme_4A6D(ref TR_CRE_INFO_TABLE aRefData, ref TR_CRE_DRAW aRefDraw)
        {
            double ori_Data1_4ATexTitle = Data1_4ATexTitle.FontSize;
            double ori_Data1_4ATexData = Data1_4ATexData.FontSize;
            double ori_Data1_4ATexDataUnit = Data1_4ATexDataUnit.FontSize;

            float Data1_4TexDataSizeScaled = Convert.ToSingle(ori_Data1_4ATexData / 96 * 80 / scale);
            float Data1_4TexDataUnitSizeScaled = Convert.ToSingle(ori_Data1_4ATexDataUnit / 96 * 80 / scale);
            float Data1_4TexTitleSizeScaled = Convert.ToSingle(ori_Data1_4ATexTitle / 96 * 80 / scale);

            var myFont4ATe1 = new System.Drawing.Font("Poppins", Data1_4TexTitleSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4ATe2 = new System.Drawing.Font("Poppins", Data1_4TexDataSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4ATe3 = new System.Drawing.Font("Poppins", Data1_4TexDataUnitSizeScaled, System.Drawing.FontStyle.Regular);

            System.Drawing.SizeF size1 = aRefDraw.g.MeasureString(aRefDraw.Atxt1, myFont4ATe1);
            System.Drawing.SizeF size2 = aRefDraw.g.MeasureString(aRefDraw.Atxt2, myFont4ATe2);
            System.Drawing.SizeF size3 = aRefDraw.g.MeasureString(aRefDraw.Atxt3, myFont4ATe3);
            float textWidth1 = size1.Width; // In pixels
            float textHeight1 = (float)(size1.Height / 1.5);  // In pixels

            float textWidth2 = size2.Width; // In pixels
            float textHeight2 = size2.Height / 2f;  // In pixels

            float textWidth3 = size3.Width; // In pixels
            float textHeight3 = size3.Height / 2f;  // In pixels

            // Each cell has its own column width unless _Style fixes it, so the left edges of A
            // and C line up only at 186 or when their widest lines match.
            float maxWidth = Math.Max(textWidth1, Math.Max(textWidth2, textWidth3));
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                maxWidth = 186;
            }

            int textX1 = (int)(((aRefDraw.boxWidth - textWidth1) / 2) + 36);
            int textX2 = (int)(((aRefDraw.boxWidth - textWidth2) / 2) + 36);
            int textX3 = (int)(((aRefDraw.boxWidth - textWidth3) / 2) + 36);

            // Widths 150, 90 and 60 with a measured column and wa 0 give x 0, 30 and 45; under
            // _Style 1, 3 or 9 the same lines start at 54, 84 and 99.
            textX1 = (int)((maxWidth - textWidth1) / 2) + aRefDraw.wa;
            textX2 = (int)((maxWidth - textWidth2) / 2) + aRefDraw.wa;
            textX3 = (int)((maxWidth - textWidth3) / 2) + aRefDraw.wa;

            // Upper row centre with value, title and unit stacked without gaps: canvasHeight 480
            // with heights 30, 60 and 24 gives y1 90, y2 110 and y3 158.
            int centerY = aRefDraw.canvasHeight / 2 - aRefDraw.canvasHeight / 4 + 20;
            int y2 = (int)(centerY - textHeight2);
            int y1 = (int)(y2 - textHeight1);
            int y3 = (int)(centerY + textHeight2 - textHeight3);

            aRefDraw.g.DrawString(aRefDraw.Atxt1, myFont4ATe1, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Ra, aRefData.Ga, aRefData.Ba)), textX1, y1);
            aRefDraw.g.DrawString(aRefDraw.Atxt2, myFont4ATe2, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Ra, aRefData.Ga, aRefData.Ba)), textX2, y2);
            aRefDraw.g.DrawString(aRefDraw.Atxt3, myFont4ATe3, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Ra, aRefData.Ga, aRefData.Ba)), textX3, y3);

            myFont4ATe1.Dispose();
            myFont4ATe2.Dispose();
            myFont4ATe3.Dispose();
        }

        /// <summary>
        /// Upper-right cell: the same row as readout A, with the column ending wa from the right
        /// edge.
        /// </summary>
        private void pDrawThread_theme_4B6D(ref TR_CRE_INFO_TABLE aRefData, ref TR_CRE_DRAW aRefDraw)
        {
            double ori_Data1_4BTexTitle = Data1_4BTexTitle.FontSize;
            double ori_Data1_4BTexData = Data1_4BTexData.FontSize;
            double ori_Data1_4BTexDataUnit = Data1_4BTexDataUnit.FontSize;

            float Data1_4TexDataSizeScaled = Convert.ToSingle(ori_Data1_4BTexData / 96 * 80 / scale);
            float Data1_4TexDataUnitSizeScaled = Convert.ToSingle(ori_Data1_4BTexDataUnit / 96 * 80 / scale);
            float Data1_4TexTitleSizeScaled = Convert.ToSingle(ori_Data1_4BTexTitle / 96 * 80 / scale);

            var myFont4BTe1 = new System.Drawing.Font("Poppins", Data1_4TexTitleSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4BTe2 = new System.Drawing.Font("Poppins", Data1_4TexDataSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4BTe3 = new System.Drawing.Font("Poppins", Data1_4TexDataUnitSizeScaled, System.Drawing.FontStyle.Regular);
            System.Drawing.SizeF size1 = aRefDraw.g.MeasureString(aRefDraw.Btxt1, myFont4BTe1);
            System.Drawing.SizeF size2 = aRefDraw.g.MeasureString(aRefDraw.Btxt2, myFont4BTe2);
            System.Drawing.SizeF size3 = aRefDraw.g.MeasureString(aRefDraw.Btxt3, myFont4BTe3);

            float textWidth1 = size1.Width; // In pixels
            float textHeight1 = (float)(size1.Height / 1.5);  // In pixels

            float textWidth2 = size2.Width; // In pixels
            float textHeight2 = size2.Height / 2f;  // In pixels

            float textWidth3 = size3.Width; // In pixels
            float textHeight3 = size3.Height / 2f;  // In pixels

            float maxWidth = Math.Max(textWidth1, Math.Max(textWidth2, textWidth3));
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                maxWidth = 186;
            }

            int textX1 = (int)(aRefDraw.canvasWidth - 36 - aRefDraw.boxWidth / 2 - textWidth1 / 2);
            int textX2 = (int)(aRefDraw.canvasWidth - 36 - aRefDraw.boxWidth / 2 - textWidth2 / 2);
            int textX3 = (int)(aRefDraw.canvasWidth - 36 - aRefDraw.boxWidth / 2 - textWidth3 / 2);

            // Each line's centre is canvasWidth - maxWidth/2 - wa: for _Style 1, 3 or 9 and
            // canvasWidth 480 that is 480 - 93 - 36 = 351, so a 100 px line starts at 301.
            textX1 = (int)(aRefDraw.canvasWidth - ((maxWidth + textWidth1) / 2)) - aRefDraw.wa;
            textX2 = (int)(aRefDraw.canvasWidth - ((maxWidth + textWidth2) / 2)) - aRefDraw.wa;
            textX3 = (int)(aRefDraw.canvasWidth - ((maxWidth + textWidth3) / 2)) - aRefDraw.wa;

            // Same upper row as readout A, so A and B line up when their line heights match.
            int centerY = aRefDraw.canvasHeight / 2 - aRefDraw.canvasHeight / 4 + 20;
            int y2 = (int)(centerY - textHeight2);
            int y1 = (int)(y2 - textHeight1);
            int y3 = (int)(centerY + textHeight2 - textHeight3);

            aRefDraw.g.DrawString(aRefDraw.Btxt1, myFont4BTe1, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rb, aRefData.Gb, aRefData.Bb)), textX1, y1);
            aRefDraw.g.DrawString(aRefDraw.Btxt2, myFont4BTe2, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rb, aRefData.Gb, aRefData.Bb)), textX2, y2);
            aRefDraw.g.DrawString(aRefDraw.Btxt3, myFont4BTe3, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rb, aRefData.Gb, aRefData.Bb)), textX3, y3);

            myFont4BTe1.Dispose();
            myFont4BTe2.Dispose();
            myFont4BTe3.Dispose();
        }
        /// <summary>
        /// Lower-left cell: the column rule of readout A applied on the lower row.
        /// </summary>
        private void pDrawThread_theme_4C6D(ref TR_CRE_INFO_TABLE aRefData, ref TR_CRE_DRAW aRefDraw)
        {
            double ori_Data1_4CTexTitle = Data1_4CTexTitle.FontSize;
            double ori_Data1_4CTexData = Data1_4CTexData.FontSize;
            double ori_Data1_4CTexDataUnit = Data1_4CTexDataUnit.FontSize;

            float Data1_4TexDataSizeScaled = Convert.ToSingle(ori_Data1_4CTexData / 96 * 80 / scale);
            float Data1_4TexDataUnitSizeScaled = Convert.ToSingle(ori_Data1_4CTexDataUnit / 96 * 80 / scale);
            float Data1_4TexTitleSizeScaled = Convert.ToSingle(ori_Data1_4CTexTitle / 96 * 80 / scale);

            var myFont4CTe1 = new System.Drawing.Font("Poppins", Data1_4TexTitleSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4CTe2 = new System.Drawing.Font("Poppins", Data1_4TexDataSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4CTe3 = new System.Drawing.Font("Poppins", Data1_4TexDataUnitSizeScaled, System.Drawing.FontStyle.Regular);

            System.Drawing.SizeF size1 = aRefDraw.g.MeasureString(aRefDraw.Ctxt1, myFont4CTe1);
            System.Drawing.SizeF size2 = aRefDraw.g.MeasureString(aRefDraw.Ctxt2, myFont4CTe2);
            System.Drawing.SizeF size3 = aRefDraw.g.MeasureString(aRefDraw.Ctxt3, myFont4CTe3);
            float textWidth1 = size1.Width; // In pixels
            float textHeight1 = (float)(size1.Height / 1.5);  // In pixels

            float textWidth2 = size2.Width; // In pixels
            float textHeight2 = size2.Height / 2f;  // In pixels

            float textWidth3 = size3.Width; // In pixels
            float textHeight3 = size3.Height / 2f;  // In pixels

            // With a measured width, the widest of C's lines starts at wa, just as A's widest line
            // does.
            float maxWidths = Math.Max(textWidth1, Math.Max(textWidth2, textWidth3));
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                maxWidths = 186;
            }

            int textX1 = (int)(((aRefDraw.boxWidth - textWidth1) / 2) + 36);
            int textX2 = (int)(((aRefDraw.boxWidth - textWidth2) / 2) + 36);
            int textX3 = (int)(((aRefDraw.boxWidth - textWidth3) / 2) + 36);

            textX1 = (int)((maxWidths - textWidth1) / 2) + aRefDraw.wa;
            textX2 = (int)((maxWidths - textWidth2) / 2) + aRefDraw.wa;
            textX3 = (int)((maxWidths - textWidth3) / 2) + aRefDraw.wa;

            // Lower row centre canvasHeight/2 + canvasHeight/4: 480 gives 360, and heights 30, 60
            // and 24 give y1 310, y2 330 and y3 378.
            int centerY = (aRefDraw.canvasHeight / 2 + aRefDraw.canvasHeight / 4);
            int y2 = (int)(centerY - textHeight2);
            int y1 = (int)(y2 - textHeight1);
            int y3 = (int)(centerY + textHeight2 - textHeight3);

            aRefDraw.g.DrawString(aRefDraw.Ctxt1, myFont4CTe1, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rc, aRefData.Gc, aRefData.Bc)), textX1, y1);
            aRefDraw.g.DrawString(aRefDraw.Ctxt2, myFont4CTe2, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rc, aRefData.Gc, aRefData.Bc)), textX2, y2);
            aRefDraw.g.DrawString(aRefDraw.Ctxt3, myFont4CTe3, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rc, aRefData.Gc, aRefData.Bc)), textX3, y3);

            myFont4CTe1.Dispose();
            myFont4CTe2.Dispose();
            myFont4CTe3.Dispose();
        }
        /// <summary>
        /// Lower-right cell: the column rule of readout B applied on the lower row of readout C.
        /// </summary>
        private void pDrawThread_theme_4D6D(ref TR_CRE_INFO_TABLE aRefData, ref TR_CRE_DRAW aRefDraw)
        {
            double ori_Data1_4DTexTitle = Data1_4DTexTitle.FontSize;
            double ori_Data1_4DTexData = Data1_4DTexData.FontSize;
            double ori_Data1_4DTexDataUnit = Data1_4DTexDataUnit.FontSize;

            float Data1_4DTexDataSizeScaled = Convert.ToSingle(ori_Data1_4DTexData / 96 * 80 / scale);
            float Data1_4DTexDataUnitSizeScaled = Convert.ToSingle(ori_Data1_4DTexDataUnit / 96 * 80 / scale);
            float Data1_4DTexTitleSizeScaled = Convert.ToSingle(ori_Data1_4DTexTitle / 96 * 80 / scale);

            var myFont4DTe1 = new System.Drawing.Font("Poppins", Data1_4DTexTitleSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4DTe2 = new System.Drawing.Font("Poppins", Data1_4DTexDataSizeScaled, System.Drawing.FontStyle.Regular);
            var myFont4DTe3 = new System.Drawing.Font("Poppins", Data1_4DTexDataUnitSizeScaled, System.Drawing.FontStyle.Regular);

            System.Drawing.SizeF size1 = aRefDraw.g.MeasureString(aRefDraw.Dtxt1, myFont4DTe1);
            System.Drawing.SizeF size2 = aRefDraw.g.MeasureString(aRefDraw.Dtxt2, myFont4DTe2);
            System.Drawing.SizeF size3 = aRefDraw.g.MeasureString(aRefDraw.Dtxt3, myFont4DTe3);
            float textWidth1 = size1.Width; // In pixels
            float textHeight1 = (float)(size1.Height / 1.5);  // In pixels

            float textWidth2 = size2.Width; // In pixels
            float textHeight2 = size2.Height / 2f;  // In pixels

            float textWidth3 = size3.Width; // In pixels
            float textHeight3 = size3.Height / 2f;  // In pixels

            float maxWidths = Math.Max(textWidth1, Math.Max(textWidth2, textWidth3));
            if (_Style == 1 || _Style == 3 || _Style == 9)
            {
                maxWidths = 186;
            }

            int textX1 = (int)(aRefDraw.canvasWidth - 36 - aRefDraw.boxWidth / 2 - textWidth1 / 2);
            int textX2 = (int)(aRefDraw.canvasWidth - 36 - aRefDraw.boxWidth / 2 - textWidth2 / 2);
            int textX3 = (int)(aRefDraw.canvasWidth - 36 - aRefDraw.boxWidth / 2 - textWidth3 / 2);

            // With canvasWidth 320, the fixed 186 and wa 36, a 60 px line starts at 320 - 123 - 36
            // = 161.
            textX1 = (int)(aRefDraw.canvasWidth - ((maxWidths + textWidth1) / 2)) - aRefDraw.wa;
            textX2 = (int)(aRefDraw.canvasWidth - ((maxWidths + textWidth2) / 2)) - aRefDraw.wa;
            textX3 = (int)(aRefDraw.canvasWidth - ((maxWidths + textWidth3) / 2)) - aRefDraw.wa;

            int centerY = (aRefDraw.canvasHeight / 2 + aRefDraw.canvasHeight / 4);
            int y2 = (int)(centerY - textHeight2);
            int y1 = (int)(y2 - textHeight1);
            int y3 = (int)(centerY + textHeight2 - textHeight3);

            // Color.FromArgb throws ArgumentException if Rd, Gd or Bd is outside 0 to 255.
            aRefDraw.g.DrawString(aRefDraw.Dtxt1, myFont4DTe1, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rd, aRefData.Gd, aRefData.Bd)), textX1, y1);
            aRefDraw.g.DrawString(aRefDraw.Dtxt2, myFont4DTe2, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rd, aRefData.Gd, aRefData.Bd)), textX2, y2);
            aRefDraw.g.DrawString(aRefDraw.Dtxt3, myFont4DTe3, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(aRefData.Rd, aRefData.Gd, aRefData.Bd)), textX3, y3);

            // Only the fonts are disposed; the Graphics stays with the caller for further drawing.
            myFont4DTe1.Dispose();
            myFont4DTe2.Dispose();
            myFont4DTe3.Dispose();
        }
    }
}
