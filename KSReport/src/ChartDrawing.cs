/*
 * Turns a chart JSON object into a list of positioned shapes, then renders that list as SVG text
 * or as a raster image. FromJson reads the chart type, the title, the first series and the
 * categories, and adds the title label. It then hands names and values to LayOutPie or LayOutBars,
 * which append boxes, wedges, lines and labels to the shared Shapes list in fixed 800 by 500 pixel
 * coordinates. ToSvg and SaveImage each walk that list in order, so later shapes paint over
 * earlier ones. Neither changes the list, so one drawing can be written in both forms.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace KSReport
{
    /// <summary>
    /// A chart laid out as plain shapes from the chart JSON the KSClientDAO.Charts builders
    /// produce (chart.type, title, xAxis, yAxis, series). Column charts get vertical bars, bar
    /// charts horizontal ones, both with a value axis from 0 (or the lowest negative value) to
    /// the highest value; pie charts get one wedge per point and a legend with each share.
    /// The shapes are written as SVG or drawn into a PNG/JPEG image.
    /// </summary>
    internal class ChartDrawing
    {
        /// <summary>
        /// The canvas size in pixels: every layout coordinate assumes it, and both outputs use it
        /// for the SVG viewBox and the bitmap size.
        /// </summary>
        internal const int Width = 800;
        internal const int Height = 500;

        /// <summary>
        /// Fills are picked by index modulo the length, so the eleventh point reuses the first
        /// colour.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Color.FromArgb(0x7C, 0xB5, 0xEC), Color.FromArgb(0x43, 0x43, 0x48), Color.FromArgb(0x90, 0xED, 0x7D),
            Color.FromArgb(0xF7, 0xA3, 0x5C), Color.FromArgb(0x80, 0x85, 0xE9), Color.FromArgb(0xF1, 0x5C, 0x80),
            Color.FromArgb(0xE4, 0xD3, 0x54), Color.FromArgb(0x2B, 0x90, 0x8F), Color.FromArgb(0xF4, 0x5B, 0x5B),
            Color.FromArgb(0x91, 0xE8, 0xE1)
        };

        /// <summary>
        /// Filled by the layout methods; the list order is the paint order in both outputs.
        /// </summary>
        internal readonly List<Shape> Shapes = new List<Shape>();

        internal abstract class Shape
        {
        }

        internal class Box : Shape
        {
            internal float X, Y, W, H;
            internal Color Fill;
        }

        internal class Wedge : Shape
        {
            /// <summary>
            /// Angles are in degrees and, because y grows downward, run clockwise from the positive
            /// x axis: a Start of -90 is twelve o'clock.
            /// </summary>
            internal float CX, CY, R, Start, Sweep;
            internal Color Fill;
        }

        internal class Line : Shape
        {
            internal float X1, Y1, X2, Y2;
        }

        internal class Label : Shape
        {
            /// <summary>
            /// Y is the text baseline: SVG uses it directly, and SaveImage moves the text up by 0.8
            /// of its measured height to approximate it.
            /// </summary>
            internal float X, Y, Size;
            internal string Text;
            /// <summary>"start", "middle" or "end": where the text sits against X.</summary>
            internal string Anchor = "start";
        }

        /// <summary>Lays out the chart the JSON describes.</summary>
        internal static ChartDrawing FromJson(string chartJson)
        {
            JObject chart = JObject.Parse(chartJson);
            // A missing chart.type falls back to a column chart, and any type other than "pie" or
            // "bar" is also drawn as columns.
            string type = ((string)chart.SelectToken("chart.type") ?? "column").ToLowerInvariant();
            string title = (string)chart.SelectToken("title.text");
            // Only the first series is read; any further series are not drawn.
            JToken serie = chart.SelectToken("series[0]");
            var names = new List<string>();
            var values = new List<double>();
            // A point is either an object with name and y, or a plain number that adds a value but
            // no name. Names can therefore be shorter than values, and the layouts pad the missing
            // ones with empty text.
            foreach (JToken point in serie == null ? Enumerable.Empty<JToken>() : serie["data"].Children())
            {
                if (point.Type == JTokenType.Object)
                {
                    names.Add((string)point["name"]);
                    values.Add(ToDouble(point["y"]));
                }
                else
                {
                    values.Add(ToDouble(point));
                }
            }
            JToken categories = chart.SelectToken("xAxis.categories");
            // Categories replace the point names entirely, even when the point objects supplied
            // names.
            if (categories != null)
            {
                names = categories.Select(c => (string)c).ToList();
            }
            // Only a literal true colours each point differently; an absent or null flag gives
            // every bar the first palette colour.
            bool colorByPoint = serie != null && (bool?)serie["colorByPoint"] == true;

            var drawing = new ChartDrawing();
            if (!string.IsNullOrEmpty(title))
            {
                // The title is centred at x 400 with its baseline at y 30, above the plot area,
                // which starts at 60.
                drawing.Shapes.Add(new Label { X = Width / 2f, Y = 30, Size = 18, Text = title, Anchor = "middle" });
            }
            if (type == "pie")
            {
                drawing.LayOutPie(names, values);
            }
            else
            {
                drawing.LayOutBars(names, values, type == "bar", colorByPoint,
                    (string)chart.SelectToken("xAxis.title.text"), (string)chart.SelectToken("yAxis.title.text"));
            }
            return drawing;
        }

        private void LayOutPie(List<string> names, List<double> values)
        {
            // Negative values count as zero, both in the total and in their own wedge: values 30,
            // -10 and 10 give a total of 40 and shares of 75 %, 0 % and 25 %.
            double total = values.Where(v => v > 0).Sum();
            float cx = 280, cy = 270, r = 180, start = -90;
            for (int i = 0; i < values.Count; i++)
            {
                double value = Math.Max(values[i], 0);
                // Example: a value of 10 out of a total of 40 sweeps 90 degrees, and the next
                // wedge starts 90 degrees further on.
                float sweep = total > 0 ? (float)(value / total * 360) : 0;
                // A zero sweep draws no wedge, but the point still gets its legend row below.
                if (sweep > 0)
                {
                    Shapes.Add(new Wedge { CX = cx, CY = cy, R = r, Start = start, Sweep = sweep, Fill = Palette[i % Palette.Length] });
                }
                start += sweep;

                // Legend rows are 24 pixels apart from y 80, at x 520, to the right of the pie,
                // which spans x 100 to 460.
                float y = 80 + i * 24;
                Shapes.Add(new Box { X = 520, Y = y - 11, W = 14, H = 14, Fill = Palette[i % Palette.Length] });
                // P1 with the invariant culture gives text such as "75.0 %"; the fallback uses the
                // same form when every value is zero or negative.
                string share = total > 0 ? (value / total).ToString("P1", CultureInfo.InvariantCulture) : "0.0 %";
                Shapes.Add(new Label { X = 542, Y = y, Size = 13, Text = (i < names.Count ? names[i] : string.Empty) + ": " + share });
            }
        }

        private void LayOutBars(List<string> names, List<double> values, bool horizontal, bool colorByPoint, string categoryTitle, string valueTitle)
        {
            // Plot area: x from 110 to 770 and y from 60 to 420, leaving room for axis labels and
            // titles.
            float left = 110, top = 60, right = Width - 30, bottom = Height - 80;
            // The value axis always includes zero: values 5 and 20 give 0 to 20, and values -4 and
            // 6 give -4 to 6.
            double min = Math.Min(0, values.Count > 0 ? values.Min() : 0);
            double max = Math.Max(0, values.Count > 0 ? values.Max() : 0);
            // Equal ends (no values, or all zero) become 0 to 1, so Scale never divides by zero.
            if (max == min) max = min + 1;

            // Value axis: five steps with their values.
            for (int step = 0; step <= 5; step++)
            {
                // With min -4 and max 6 the six ticks read -4, -2, 0, 2, 4 and 6.
                double value = min + (max - min) * step / 5;
                string text = value.ToString("0.##", CultureInfo.InvariantCulture);
                if (horizontal)
                {
                    float x = left + (right - left) * step / 5;
                    Shapes.Add(new Line { X1 = x, Y1 = top, X2 = x, Y2 = bottom });
                    Shapes.Add(new Label { X = x, Y = bottom + 18, Size = 11, Text = text, Anchor = "middle" });
                }
                else
                {
                    // Columns run upward: step 0 sits at the bottom (y 420) and step 5 at the top
                    // (y 60).
                    float y = bottom - (bottom - top) * step / 5;
                    Shapes.Add(new Line { X1 = left, Y1 = y, X2 = right, Y2 = y });
                    Shapes.Add(new Label { X = left - 8, Y = y + 4, Size = 11, Text = text, Anchor = "end" });
                }
            }

            // The floor of one keeps the band finite when there are no values.
            int count = Math.Max(values.Count, 1);
            // Each point gets an equal band along the category axis: four columns across 660
            // pixels get 165 each.
            float band = ((horizontal ? bottom - top : right - left)) / count;
            for (int i = 0; i < values.Count; i++)
            {
                Color fill = colorByPoint ? Palette[i % Palette.Length] : Palette[0];
                string name = i < names.Count ? names[i] : string.Empty;
                if (horizontal)
                {
                    // Bars grow from the zero line, not from the axis minimum, so negative values
                    // extend the other way; Min and Abs keep the box's position and size positive.
                    float zero = Scale(0, min, max, left, right);
                    float end = Scale(values[i], min, max, left, right);
                    // The bar fills the middle 70 % of its band: with a band of 165 it starts
                    // 24.75 pixels in and is 115.5 thick.
                    float y = top + band * i + band * 0.15f;
                    Shapes.Add(new Box { X = Math.Min(zero, end), Y = y, W = Math.Abs(end - zero), H = band * 0.7f, Fill = fill });
                    Shapes.Add(new Label { X = left - 8, Y = y + band * 0.35f + 4, Size = 11, Text = name, Anchor = "end" });
                }
                else
                {
                    // From and to are swapped so larger values rise: Scale(0, -4, 6, 420, 60)
                    // gives 276, the zero line.
                    float zero = Scale(0, min, max, bottom, top);
                    float end = Scale(values[i], min, max, bottom, top);
                    float x = left + band * i + band * 0.15f;
                    Shapes.Add(new Box { X = x, Y = Math.Min(zero, end), W = band * 0.7f, H = Math.Abs(end - zero), Fill = fill });
                    // x plus 0.35 of the band is the column's centre, so the name is centred under
                    // it.
                    Shapes.Add(new Label { X = x + band * 0.35f, Y = bottom + 18, Size = 11, Text = name, Anchor = "middle" });
                }
            }

            if (!string.IsNullOrEmpty(categoryTitle))
            {
                // Horizontal charts swap the axes, so the category title sits top left above the
                // names and the value title is centred below.
                Shapes.Add(horizontal
                    ? new Label { X = 12, Y = top - 12, Size = 12, Text = categoryTitle }
                    : new Label { X = (left + right) / 2, Y = Height - 30, Size = 12, Text = categoryTitle, Anchor = "middle" });
            }
            if (!string.IsNullOrEmpty(valueTitle))
            {
                Shapes.Add(horizontal
                    ? new Label { X = (left + right) / 2, Y = Height - 30, Size = 12, Text = valueTitle, Anchor = "middle" }
                    : new Label { X = 12, Y = top - 12, Size = 12, Text = valueTitle });
            }
        }

        private static float Scale(double value, double min, double max, float from, float to)
        {
            // Maps min to from and max to to linearly; from may be larger than to, which flips the
            // direction.
            return (float)(from + (to - from) * (value - min) / (max - min));
        }

        private static double ToDouble(JToken token)
        {
            // A missing or null value counts as zero.
            if (token == null || token.Type == JTokenType.Null) return 0;
            double value;
            // The value goes through its invariant string, so numbers stored as JSON strings also
            // parse; text that does not parse becomes 0.
            return double.TryParse(Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>The drawing as an SVG document.</summary>
        internal string ToSvg()
        {
            var svg = new StringBuilder();
            // The invariant culture keeps the decimal separator a dot wherever the service runs.
            svg.AppendFormat(CultureInfo.InvariantCulture, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">\n", Width, Height);
            svg.AppendFormat("<rect width=\"{0}\" height=\"{1}\" fill=\"#ffffff\"/>\n", Width, Height);
            foreach (Shape shape in Shapes)
            {
                // The shape kind is found by casting; a Shape of any other subclass writes
                // nothing.
                var box = shape as Box;
                var wedge = shape as Wedge;
                var line = shape as Line;
                var label = shape as Label;
                if (box != null)
                {
                    svg.AppendFormat(CultureInfo.InvariantCulture, "<rect x=\"{0:0.##}\" y=\"{1:0.##}\" width=\"{2:0.##}\" height=\"{3:0.##}\" fill=\"{4}\"/>\n", box.X, box.Y, box.W, box.H, Hex(box.Fill));
                }
                else if (wedge != null)
                {
                    svg.Append(WedgePath(wedge));
                }
                else if (line != null)
                {
                    svg.AppendFormat(CultureInfo.InvariantCulture, "<line x1=\"{0:0.##}\" y1=\"{1:0.##}\" x2=\"{2:0.##}\" y2=\"{3:0.##}\" stroke=\"#d8d8d8\"/>\n", line.X1, line.Y1, line.X2, line.Y2);
                }
                else if (label != null)
                {
                    // The text is XML-escaped, so labels containing <, & or quotes still produce
                    // well-formed SVG.
                    svg.AppendFormat(CultureInfo.InvariantCulture, "<text x=\"{0:0.##}\" y=\"{1:0.##}\" font-family=\"sans-serif\" font-size=\"{2:0.##}\" text-anchor=\"{3}\">{4}</text>\n",
                        label.X, label.Y, label.Size, label.Anchor, SecurityElement.Escape(label.Text ?? string.Empty));
                }
            }
            svg.Append("</svg>\n");
            return svg.ToString();
        }

        private static string WedgePath(Wedge w)
        {
            // An arc whose start and end points coincide cannot describe a full circle, so a sweep
            // of nearly 360 degrees becomes a circle element.
            if (w.Sweep >= 359.99f)
            {
                return string.Format(CultureInfo.InvariantCulture, "<circle cx=\"{0:0.##}\" cy=\"{1:0.##}\" r=\"{2:0.##}\" fill=\"{3}\"/>\n", w.CX, w.CY, w.R, Hex(w.Fill));
            }
            // Degrees become radians for Cos and Sin; with y downward these points follow the same
            // clockwise direction as FillPie.
            double a1 = w.Start * Math.PI / 180, a2 = (w.Start + w.Sweep) * Math.PI / 180;
            // The path moves to the centre, draws a line to the arc start, then arcs with the
            // large-arc flag set when the sweep exceeds 180 and returns to the centre; the white
            // stroke separates neighbouring wedges.
            return string.Format(CultureInfo.InvariantCulture,
                "<path d=\"M {0:0.##} {1:0.##} L {2:0.##} {3:0.##} A {4:0.##} {4:0.##} 0 {5} 1 {6:0.##} {7:0.##} Z\" fill=\"{8}\" stroke=\"#ffffff\"/>\n",
                w.CX, w.CY, w.CX + w.R * Math.Cos(a1), w.CY + w.R * Math.Sin(a1), w.R, w.Sweep > 180 ? 1 : 0,
                w.CX + w.R * Math.Cos(a2), w.CY + w.R * Math.Sin(a2), Hex(w.Fill));
        }

        private static string Hex(Color color)
        {
            // Alpha is dropped, and each channel becomes two lowercase hex digits.
            return string.Format("#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
        }

        /// <summary>Draws the shapes into a bitmap and saves it in the given image format.</summary>
        internal void SaveImage(string fileName, ImageFormat format)
        {
            using (var bitmap = new Bitmap(Width, Height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // Anti-aliasing smooths wedge edges and text.
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.White);
                foreach (Shape shape in Shapes)
                {
                    var box = shape as Box;
                    var wedge = shape as Wedge;
                    var line = shape as Line;
                    var label = shape as Label;
                    if (box != null)
                    {
                        using (var brush = new SolidBrush(box.Fill)) graphics.FillRectangle(brush, box.X, box.Y, box.W, box.H);
                    }
                    else if (wedge != null)
                    {
                        using (var brush = new SolidBrush(wedge.Fill))
                            graphics.FillPie(brush, wedge.CX - wedge.R, wedge.CY - wedge.R, 2 * wedge.R, 2 * wedge.R, wedge.Start, wedge.Sweep);
                    }
                    else if (line != null)
                    {
                        using (var pen = new Pen(Color.FromArgb(0xD8, 0xD8, 0xD8))) graphics.DrawLine(pen, line.X1, line.Y1, line.X2, line.Y2);
                    }
                    else if (label != null && !string.IsNullOrEmpty(label.Text))
                    {
                        // The pixel unit makes Size mean the same height as the SVG font-size.
                        using (var font = new Font(FontFamily.GenericSansSerif, label.Size, GraphicsUnit.Pixel))
                        {
                            SizeF size = graphics.MeasureString(label.Text, font);
                            // GDI+ has no text anchor, so "middle" shifts the text left by half
                            // its measured width and "end" by its full width.
                            float x = label.Anchor == "middle" ? label.X - size.Width / 2 : label.Anchor == "end" ? label.X - size.Width : label.X;
                            graphics.DrawString(label.Text, font, Brushes.Black, x, label.Y - size.Height * 0.8f);
                        }
                    }
                }
                // The format argument alone decides the encoding, whatever extension fileName has.
                bitmap.Save(fileName, format);
            }
        }
    }
}
