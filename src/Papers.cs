/*
 * Holds process-wide paper data: a table of line dash patterns and the paper sizes reported by a
 * default PrinterSettings, both loaded once in the static constructor. It also provides lookups
 * that find a size by PaperKind.
 */
using System.Drawing.Printing;

namespace PopUp3D
{
    public class Papers
    {
        private static readonly Papers m_instance = new Papers();
        public static PrinterSettings.PaperSizeCollection PaperSizes { get; set; }

        public static string[] DashPatterns;

        public Papers()
        {
        }

        public static Papers Instance
        {
            get {return m_instance;}
        }

        static Papers()
        {
            // Each entry is a space-separated list of dash and gap lengths, the form PopupCut
            // splits and parses into a pen dash pattern.
            DashPatterns = new string[11];
            DashPatterns[0] = "";
            DashPatterns[1] = "1 1";
            DashPatterns[2] = "3 3";
            DashPatterns[3] = "5 5";
            DashPatterns[4] = "1 3";
            DashPatterns[5] = "1 5";
            DashPatterns[6] = "3 1";
            DashPatterns[7] = "5 1";
            DashPatterns[8] = "3 1 1 1";
            DashPatterns[9] = "5 1 1 1";
            DashPatterns[10] = "5 1 3 1";

            var p = new PrinterSettings();
            PaperSizes = p.PaperSizes;
        }
        /// <summary>
        /// Falls back from the saved PaperKind setting to the first listed size, and to an A4 size
        /// built from 210 by 297 mm when the printer lists none.
        /// </summary>
        public static PaperSize DefaultPaperSize()
        {
            PaperSize size = FindPaper(Properties.Settings.Default.PaperKind);
            if (size == null)
            {
                if (PaperSizes.Count > 0)
                {
                    size = PaperSizes[0];
                }
                else
                {
                    size = new PaperSize("A4", GeometricTools.MmToPoints(210), GeometricTools.MmToPoints(297));
                }
            }
            return size;
        }
        /// <summary>
        /// Unlike DefaultPaperSize, throws ArgumentException instead of falling back.
        /// </summary>
        public static PaperSize Paper(PaperKind kind)
        {
            PaperSize size = FindPaper(kind);
            if (size == null)
            {
                throw new System.ArgumentException(Properties.Resources.PaperSizeNotSupported);
            }
            return size;
        }

        /// <summary>
        /// Returns the first size of that kind, or null if there is none.
        /// </summary>
        private static PaperSize FindPaper(PaperKind kind)
        {
            PaperSize result = null;
            foreach (PaperSize size in PaperSizes)
            {
                if (size.Kind == kind)
                {
                    result = size;
                    break;
                }
            }
            return result;
        }
    }

}
