/*
 * Sets up the Data1_4 readout panel, which has up to four blocks, A to D, each with its own Title,
 * Data and DataUnit elements. Two values held by the control drive the layout. _Style picks the
 * panel width and the sizes, margins and alignments passed to SetTextLayout, and DataTheme_No
 * picks how many blocks are visible. A call shows the panel, sets the width and resets the panel
 * so that only block A is visible. It then switches on DataTheme_No and, inside each case,
 * branches on _Style, and it ends by calling AutoFitAllBlocks once the final visibility and layout
 * values are in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataStreamTheme2 : UserControl
    {
        /// <summary>
        /// Rebuilds the whole Data1_4 layout from _Style and DataTheme_No on each call, so it can
        /// be called again after either value changes. It keeps no state of its own. Each
        /// visibility and layout value is written again from the current pair of values, except
        /// where a value falls outside the handled range: then the earlier width or text layout
        /// stays as it was.
        /// </summary>
        private void Set_LcdDisplay2()
        {
            // The panel is made visible on every call before any sizing, so a panel that an
            // earlier state collapsed comes back whenever this layout is applied.
            Data1_4.Visibility = Visibility.Visible;

            // Styles 1, 3, 4, 5, 6, 7 and 8 all give a width of 480, and only style 2 gives the
            // narrower 272. A _Style outside 1 to 8, such as 0 or 9, matches no branch and leaves
            // Data1_4.Width at whatever it held before. The separate branches for 4, 5, 6 and 8
            // set the same 480 as the first branch.
            if (_Style == 1 || _Style == 3 || _Style == 7)
                Data1_4.Width = 480;
            else if (_Style == 2)
                Data1_4.Width = 272;
            else if (_Style == 4)
                Data1_4.Width = 480;
            else if (_Style == 5)
                Data1_4.Width = 480;
            else if (_Style == 6)
                Data1_4.Width = 480;
            else if (_Style == 8)
                Data1_4.Width = 480;

            // 기본 숨김
            B1_Data1_4A.Visibility = Visibility.Visible;
            // Blocks B, C and D are collapsed before the switch so that blocks left visible by an
            // earlier call do not persist. For example, going from DataTheme_No 4 to 2 hides C and
            // D here, and case 2 then turns B back on. Collapsed, unlike Hidden, also frees the
            // space these blocks took in the WPF layout.
            B1_Data1_4B.Visibility = Visibility.Collapsed;
            B1_Data1_4C.Visibility = Visibility.Collapsed;
            B1_Data1_4D.Visibility = Visibility.Collapsed;

            // DataTheme_No sets how many blocks show: 1 shows A only, 2 adds B, 3 adds C and 4
            // adds D. Any other value matches no case and leaves only A visible after the reset
            // above. In that case no SetTextLayout call runs, so the text keeps its previous sizes
            // and margins, but AutoFitAllBlocks below still runs.
            switch (DataTheme_No)
            {
                // With one readout chosen, only block A is shown and block B stays collapsed.
                case 1:
                    B1_Data1_4B.Visibility = Visibility.Collapsed;

                    // Styles 1, 3 and 7 share one branch and get the same values. A _Style outside
                    // 1 to 8 matches no branch here, so in this case only block B's visibility
                    // changes.
                    if (_Style == 1 || _Style == 3 || _Style == 7)
                    {
                        // With Center alignment, WPF centres each element in the space left after
                        // its margin, so a top margin moves the element by about half its size.
                        // Here −148 lifts the title about 74 above the value, and 135 drops the
                        // unit about 67.5 below it. The sizes 24, 72 and 24 go to the title, the
                        // value and the unit.
                        SetTextLayout(Data1_4ATexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);

                        // Block B's text gets the same values as block A's even though B is
                        // collapsed in this case, so its layout is already set if a later state
                        // shows it.
                        SetTextLayout(Data1_4BTexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                    }
                    else if (_Style == 2)
                    {
                        // For style 2 the text values are the same as for styles 1, 3 and 7. The
                        // only difference is the 272 panel width set above.
                        SetTextLayout(Data1_4ATexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);

                        SetTextLayout(Data1_4BTexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                    }
                    else if (_Style == 8)
                    {
                        // Style 8 keeps the centred margins but uses smaller sizes: 16 for the
                        // title and unit and 64 for the value, against 24 and 72 in the branches
                        // above.
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexData, 64, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexDataUnit, 16, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexData, 64, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexDataUnit, 16, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                    }
                    else if (_Style == 4)
                    {
                        // Styles 4, 5 and 6 switch to Left and Top alignment, so the margins
                        // become plain offsets from the block's top-left corner. Block A's title
                        // and value sit at 0,0, while block B's title sits at 14,13 and its value
                        // at 14,37. Both units sit at 168,80.
                        SetTextLayout(Data1_4ATexTitle, 30, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 26, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 30, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 72, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 26, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 5)
                    {
                        // Each size here is 1.6 times the matching style 4 size, with the same
                        // margins: 30 × 1.6 = 48, 72 × 1.6 = 115.2 and 26 × 1.6 = 41.6.
                        SetTextLayout(Data1_4ATexTitle, 48, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 115.2, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 41.6, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 48, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 115.2, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 41.6, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 6)
                    {
                        // Style 6 scales the style 4 sizes by 1.8: 30 × 1.8 = 54 and 72 × 1.8 =
                        // 129.6. The unit size 46.800000000000004 is 26 × 1.8 as a double,
                        // rounding included.
                        SetTextLayout(Data1_4ATexTitle, 54, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 129.6, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 46.800000000000004, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 54, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 129.6, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 46.800000000000004, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    // Leaving here skips straight to AutoFitAllBlocks, with blocks C and D still
                    // collapsed and their text layout unchanged by this call.
                    break;

                // The two-readout case shows blocks A and B.
                case 2:
                    // Only B is turned on here. C and D stay collapsed from the reset before the
                    // switch.
                    B1_Data1_4B.Visibility = Visibility.Visible;
                    if (_Style == 1 || _Style == 3 || _Style == 7)
                    {
                        // In this branch the two blocks differ: block A's value gets size 54 and
                        // block B's gets 64, while both titles and units get 16.
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexData, 54, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexDataUnit, 16, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexData, 64, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexDataUnit, 16, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                    }
                    else if (_Style == 2)
                    {
                        // For style 2 the values match case 1 exactly (24, 72 and 24 with the
                        // centred margins), so its layout does not change between one and two
                        // blocks.
                        SetTextLayout(Data1_4ATexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);

                        SetTextLayout(Data1_4BTexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                    }
                    else if (_Style == 8)
                    {
                        // Style 8 halves the value size from case 1, from 64 to 32, and shrinks
                        // the unit from 16 to 12 while the title stays at 16.
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexData, 32, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexDataUnit, 12, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexData, 32, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexDataUnit, 12, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                    }
                    else if (_Style == 4)
                    {
                        // The values for style 4 here are the same as in case 1, including the
                        // zero margins for block A and 14,13 and 14,37 for block B.
                        SetTextLayout(Data1_4ATexTitle, 30, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 26, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 30, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 72, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 26, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 5)
                    {
                        // Unlike case 1, style 5 here is not scaled: it uses exactly the style 4
                        // sizes 30, 72 and 26.
                        SetTextLayout(Data1_4ATexTitle, 30, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 26, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 30, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 72, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 26, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 6)
                    {
                        // Style 6 repeats the case 1 values, 1.8 times style 4, so style 6 text
                        // keeps one size whether one or two blocks show.
                        SetTextLayout(Data1_4ATexTitle, 54, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 129.6, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 46.800000000000004, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 54, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 129.6, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 46.800000000000004, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    // Leaves C and D collapsed and goes to AutoFitAllBlocks.
                    break;

                // Three blocks show and D stays collapsed from the reset. From here on, every
                // style uses Left and Top alignment with the same margins for every block, and
                // only the sizes differ by style.
                case 3:
                    B1_Data1_4B.Visibility = Visibility.Visible;
                    B1_Data1_4C.Visibility = Visibility.Visible;

                    // Block layout for the three- and four-block cases: the title is offset 14,13
                    // from the block corner, the value 14,37 (24 lower) and the unit 168,80, to
                    // the right and 43 below the value's top.
                    if (_Style == 1 || _Style == 3 || _Style == 7)
                    {
                        // Each of the three blocks gets the same call pattern, sizes 16, 54 and 16
                        // for styles 1, 3 and 7. A change meant for every block has to be repeated
                        // for A, B and C.
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 54, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 54, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 54, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 2)
                    {
                        // Style 2 uses 20, 60 and 20 here, slightly larger than the 16, 54 and 16
                        // given to styles 1, 3 and 7, while its panel stays at width 272.
                        SetTextLayout(Data1_4ATexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 8)
                    {
                        // Style 8 uses 16 for title and unit and 32 for the value. In case 4 the
                        // unit drops further, to 12.
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 32, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 32, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 32, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 4)
                    {
                        // Style 4 sets 26, 52 and 22 in this case, and these act as the base that
                        // styles 5 and 6 scale in the next two branches.
                        SetTextLayout(Data1_4ATexTitle, 26, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 52, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 22, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 26, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 52, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 22, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 26, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 52, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 22, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 5)
                    {
                        // Style 5 is 1.2 times style 4 here: 26 × 1.2 = 31.2, 52 × 1.2 = 62.4 and
                        // 22 × 1.2 = 26.4. This differs from the 1.6 factor in case 1 and the
                        // factor of 1 in case 2.
                        SetTextLayout(Data1_4ATexTitle, 31.2, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 62.4, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 26.4, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 31.2, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 62.4, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 26.4, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 31.2, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 62.4, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 26.4, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 6)
                    {
                        // Style 6 is 1.8 times style 4: 26 × 1.8 = 46.8, 52 × 1.8 = 93.6 and 22 ×
                        // 1.8 = 39.6. The long decimals are those products as doubles.
                        SetTextLayout(Data1_4ATexTitle, 46.800000000000004, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 93.60000000000001, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 39.6, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 46.800000000000004, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 93.60000000000001, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 39.6, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 46.800000000000004, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 93.60000000000001, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 39.6, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    // Leaves D collapsed and goes to AutoFitAllBlocks.
                    break;

                // All four blocks show, so this is the one case that turns D on. The margins match
                // case 3, and each style branch sets twelve layouts, one per text element of A to
                // D.
                case 4:
                    B1_Data1_4B.Visibility = Visibility.Visible;
                    B1_Data1_4C.Visibility = Visibility.Visible;
                    B1_Data1_4D.Visibility = Visibility.Visible;

                    if (_Style == 1 || _Style == 3 || _Style == 7)
                    {
                        // Styles 1, 3 and 7 use the same 16, 54 and 16 as in case 3, so adding a
                        // fourth block does not shrink their text.
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 54, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 54, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 54, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4DTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexData, 54, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexDataUnit, 16, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 2)
                    {
                        // Style 2 likewise repeats its case 3 values of 20, 60 and 20.
                        SetTextLayout(Data1_4ATexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4DTexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 8)
                    {
                        // Style 8 matches case 3 except for the unit, which drops from 16 to 12 in
                        // every block.
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 32, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 12, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 32, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 12, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 32, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 12, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4DTexTitle, 16, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexData, 32, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexDataUnit, 12, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 4)
                    {
                        // Style 4 uses 32, 64 and 32 here. The title and unit are larger than in
                        // case 3 (26 and 22), but the value, 64, is close to case 3's 52.
                        SetTextLayout(Data1_4ATexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4DTexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 5)
                    {
                        // Style 5 uses exactly the style 4 values here, a scale factor of 1.
                        SetTextLayout(Data1_4ATexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4DTexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    else if (_Style == 6)
                    {
                        // Style 6 doubles style 4: 32 × 2 = 64 for the title and unit, and 64 × 2
                        // = 128 for the value.
                        SetTextLayout(Data1_4ATexTitle, 64, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 128, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 64, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 64, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 128, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 64, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 64, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 128, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 64, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                        SetTextLayout(Data1_4DTexTitle, 64, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexData, 128, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4DTexDataUnit, 64, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                    }
                    // Each case's break leads to AutoFitAllBlocks, which follows the switch.
                    break;
            }

            // This is called after the switch and outside it, so it runs on every path, including
            // a DataTheme_No outside 1 to 4. Because it comes after all Visibility, Width and
            // SetTextLayout writes, it sees the final values of this call rather than the ones
            // left from an earlier call.
            AutoFitAllBlocks();
        }
    }
}
