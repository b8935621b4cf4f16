/*
 * Turns word entries from a JSON layout result into WordInfo boxes and merges a list of them into
 * one LineInfo box. Each word reads its text and an eight-number corner polygon, and the
 * one-argument constructor also reads its span offset. Word position comes from the first corner,
 * and size comes from the distances to the second and fourth corners. LineInfo collects every
 * corner of every word's Polygon and takes the minimum and maximum on each axis, so its box
 * encloses all the words whatever the corner order.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using static System.Net.WebRequestMethods;

namespace PDFNET
{
    public class LineInfo
    {
        public string Text;
        public double X, Y, Width, Height;
        public double CenterX, CenterY;
        public List<WordInfo> Words;

        /// <summary>
        /// With an empty word list no points are collected, so the Min call throws
        /// InvalidOperationException.
        /// </summary>
        public LineInfo(List<WordInfo> words)
        {
            Words = words;
            // Word texts are joined with no separator, so words "a" and "b" give "ab".
            Text = string.Concat(words.Select(w => w.Text));

            List<double> xs = new();
            List<double> ys = new();

            foreach (var w in words)
            {
                var p = w.Polygon; // Assuming this is 8 values: [x1,y1,x2,y2,x3,y3,x4,y4]
                xs.Add(p[0]); ys.Add(p[1]); // Point 1
                xs.Add(p[2]); ys.Add(p[3]); // Point 2
                xs.Add(p[4]); ys.Add(p[5]); // Point 3
                xs.Add(p[6]); ys.Add(p[7]); // Point 4
            }

            double minX = xs.Min();
            double maxX = xs.Max();
            double minY = ys.Min();
            double maxY = ys.Max();

            X = minX;
            Y = minY;
            Width = maxX - minX;
            Height = maxY - minY;

            CenterX = (minX + maxX) / 2;
            CenterY = (minY + maxY) / 2;
        }
    }

    public class WordInfo
    {
        public string Text;
        public double X, Y, Width, Height;
        public double CenterX, CenterY;
        public double[] Polygon;

        public int SpanOffset { get; set; }
        public int PageNumber { get; set; }


        public WordInfo(JToken w)
        {
            Text = w["content"]?.ToString() ?? "";
            // The polygon must hold at least eight numbers; the indexing below throws on fewer.
            Polygon = w["polygon"].Select(v => (double)v).ToArray();

            double x1 = Polygon[0], y1 = Polygon[1];
            double x2 = Polygon[2], y2 = Polygon[3];
            double x3 = Polygon[4], y3 = Polygon[5];
            double x4 = Polygon[6], y4 = Polygon[7];

            X = x1;
            Y = y1;
            // Width runs from corner one to corner two along x, and Height from corner one to
            // corner four along y. Corners (10,20),(40,20),(40,30),(10,30) give a 30 by 10 box
            // centred at (25,25).
            Width = Math.Abs(x2 - x1);
            Height = Math.Abs(y4 - y1);
            CenterX = X + Width / 2;
            CenterY = Y + Height / 2;
            SpanOffset = (int)w["span"]["offset"];
        }

        public WordInfo(JToken w, int angle) // Constructor with page rotation angle
        {
            Text = w["content"]?.ToString() ?? "";
            double[] polygon = w["polygon"].Select(v => (double)v).ToArray();

            double x1 = polygon[0], y1 = polygon[1];
            double x2 = polygon[2], y2 = polygon[3];
            double x3 = polygon[4], y3 = polygon[5];
            double x4 = polygon[6], y4 = polygon[7];

            X = x1;
            Y = y1;

            // On a page turned 90 or 270 degrees the word runs along y, so width is taken from
            // corner one to two in y and height from corner one to four in x.
            if(angle == 90 || angle == 270)
            {
                Width = Math.Abs(y2 - y1);
                Height = Math.Abs(x1 - x4);
            } else
            {
                Width = Math.Abs(x2 - x1);
                Height = Math.Abs(y4 - y1);
            }

            // Center is offset from the first corner, not from the box minimum, along the axis
            // each side was measured on.
            bool quarterTurn = angle == 90 || angle == 270;
            // For angle 90 with Width 30 and Height 10, CenterX is X+5 and CenterY is Y+15.
            CenterX = X + (quarterTurn ? Height : Width) / 2;
            CenterY = Y + (quarterTurn ? Width : Height) / 2;
        }
    }
}
