/*
 * Loads a table document as XML, checks that the root is Document with a Tables child, and turns
 * each Tables/Table element into a Table that keeps only shown lines. Axis lines come from a
 * recursive walk: variables follow one another, a nested variable's elements are crossed with its
 * own axis lines, and elements list a net before its members. Values come from the first layer's
 * row elements, whose c attributes interleave the cell items of each column, and they are parsed
 * in the culture of the document's LocaleId.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace DimensionsTableExport.MTDReading
{
    /// <summary>
    /// A table document (.mtd) read for export.
    /// </summary>
    public class MTD
    {
        /// <summary>
        /// One axis line before filtering: its label and whether it is shown.
        /// </summary>
        private class Line
        {
            public string Label;
            public bool Shown;
        }

        private readonly bool _HideBaseElements;

        /// <summary>
        /// Read all the tables of the table document, leaving out hidden lines and, if asked, base lines.
        /// The base text is in the annotation at baseTitleAnnotation: the regex's first group or match.
        /// </summary>
        public MTD(string mtdFileLocation, bool hideBaseElements, string baseTitleAnnotation, string baseTextRegEx)
        {
            var document = new XmlDocument();
            document.Load(mtdFileLocation);

            XmlElement root = document.DocumentElement;
            // A file that parses as XML but has no Document root with Tables is refused. The tests
            // expect "is not a table document" for "<Other />".
            if (root.Name != "Document" || root.SelectSingleNode("Tables") == null)
            {
                throw new Exception(string.Format("The file '{0}' is not a table document", mtdFileLocation));
            }

            // This must be set before the tables are read below, because elementLines reads it
            // while building lines.
            _HideBaseElements = hideBaseElements;
            FileName = Path.GetFileName(mtdFileLocation);

            // LocaleId is read as a culture number, and that culture's decimal and group
            // separators are then used to parse every value.
            var culture = new CultureInfo(int.Parse(root.GetAttribute("LocaleId")));
            Tables = root.SelectNodes("Tables/Table")
                         .Cast<XmlElement>()
                         .Select(table => readTable(table, culture, baseTitleAnnotation, baseTextRegEx))
                         .ToList();
        }

        public string FileName { get; private set; }

        public List<Table> Tables { get; private set; }

        private Table readTable(XmlElement table, CultureInfo culture, string baseTitleAnnotation, string baseTextRegEx)
        {
            List<Line> side = axisLines(table.SelectSingleNode("Axes/Axis[@Name='Side']"));
            List<Line> top = axisLines(table.SelectSingleNode("Axes/Axis[@Name='Top']"));
            List<XmlElement> items = table.SelectNodes("CellItems/CellItem").Cast<XmlElement>().ToList();
            // Only the first layer is read. Rows are indexed by the full, unfiltered side line
            // position, so each side line, shown or not, has its own row.
            List<XmlElement> rows = table.SelectNodes("CellValues/Layer[1]/row").Cast<XmlElement>().ToList();

            int[] sideShown = Enumerable.Range(0, side.Count).Where(i => side[i].Shown).ToArray();
            int[] topShown = Enumerable.Range(0, top.Count).Where(i => top[i].Shown).ToArray();

            var result = new Table
            {
                Name = table.GetAttribute("Name"),
                Description = table.GetAttribute("Description"),
                BaseText = baseText(table, baseTitleAnnotation, baseTextRegEx),
                SideLabels = sideShown.Select(i => side[i].Label).ToList(),
                TopLabels = topShown.Select(i => top[i].Label).ToList(),
                CellItems = items.Select(item => item.GetAttribute("Type")).ToList(),
                Values = new double?[sideShown.Length, topShown.Length, items.Count]
            };

            for (int s = 0; s < sideShown.Length; s++)
            {
                for (int t = 0; t < topShown.Length; t++)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        // Cell items are interleaved: c(col * items + item + 1).
                        int column = topShown[t] * items.Count + int.Parse(items[i].GetAttribute("Index")) + 1;
                        result.Values[s, t, i] = parseValue(rows[sideShown[s]].GetAttribute("c" + column), culture);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The lines of an axis: its variables one after the other, each nested variable's
        /// elements crossed with the lines of its own axes.
        /// </summary>
        private List<Line> axisLines(XmlNode axis)
        {
            var lines = new List<Line>();
            // Each SubAxes/Axis child is a variable, and its lines are appended after those of the
            // variables before it.
            foreach (XmlElement variable in axis.SelectNodes("SubAxes/Axis"))
            {
                List<Line> elements = elementLines(variable.SelectNodes("Elements/Element"));
                if (variable.SelectSingleNode("SubAxes/Axis") == null)
                {
                    lines.AddRange(elements);
                }
                else
                {
                    // Every element is crossed with every nested line, outer first, and the result
                    // is shown only if both are. Two elements crossed with two lines give "Male /
                    // North", "Male / South", "Female / North", "Female / South".
                    List<Line> nested = axisLines(variable);
                    lines.AddRange(from outer in elements
                                   from inner in nested
                                   select new Line { Label = outer.Label + " / " + inner.Label, Shown = outer.Shown && inner.Shown });
                }
            }

            return lines;
        }

        /// <summary>
        /// The lines of elements in depth-first order: a net before its members.
        /// </summary>
        private List<Line> elementLines(XmlNodeList elements)
        {
            var lines = new List<Line>();
            foreach (XmlElement element in elements)
            {
                // A line is hidden when IsHidden is "true", when ShownOnTable is "false", or when
                // base hiding is on and Type contains "Base". A missing attribute reads as "",
                // which counts as shown.
                lines.Add(new Line
                {
                    Label = element.GetAttribute("Label"),
                    Shown = element.GetAttribute("IsHidden") != "true"
                            && element.GetAttribute("ShownOnTable") != "false"
                            && !(_HideBaseElements && element.GetAttribute("Type").Contains("Base"))
                });
                // Members come right after their net, at any depth.
                lines.AddRange(elementLines(element.SelectNodes("SubElements/Element")));
            }

            return lines;
        }

        private static string baseText(XmlElement table, string baseTitleAnnotation, string baseTextRegEx)
        {
            // With an empty baseTitleAnnotation no annotation matches, so BaseText stays null.
            XmlElement annotation = table.SelectNodes("Annotations/Annotation")
                                         .Cast<XmlElement>()
                                         .FirstOrDefault(a => !string.IsNullOrEmpty(baseTitleAnnotation)
                                                              && a.GetAttribute("Position") == baseTitleAnnotation);
            if (annotation == null)
            {
                return null;
            }

            string text = annotation.GetAttribute("Text");
            if (string.IsNullOrEmpty(baseTextRegEx))
            {
                return text;
            }

            Match match = Regex.Match(text, baseTextRegEx);
            if (!match.Success)
            {
                return null;
            }

            // Returns the first group if the pattern has one, else the whole match. On "Base: All
            // respondents (n=100)", "Base: (.*)" gives "All respondents (n=100)" and "n=\d+" gives
            // "n=100".
            return match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
        }

        /// <summary>
        /// A value as formatted in the document's culture: maybe a % sign, "-" for zero, empty for none.
        /// </summary>
        private static double? parseValue(string text, CultureInfo culture)
        {
            // Percent signs are dropped first, so "50%" reads as 50. A missing attribute gives "",
            // which ends as null.
            text = text.Replace("%", "").Trim();
            if (text == "")
            {
                return null;
            }

            // A lone dash stands for zero.
            if (text == "-")
            {
                return 0;
            }

            // Group separators of the culture are accepted. Any other text that is not a number
            // makes double.Parse throw, which ends the read.
            return double.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture);
        }
    }
}
