using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace PixParser
{
    /// <summary>
    /// State of one DSParser run, shared by the thread that calls Data and the parser thread: the
    /// byte ring, the figures found so far, and the keyword tables with their matcher. Keywords
    /// come from the PJL Technical Reference, the PCL 5 and PCL XL references (HP-GL/2
    /// mnemonics, the PCL XL stream header), and the PostScript Language Reference with its
    /// Document Structuring Conventions.
    /// </summary>
    public class DS
    {
        public enum stateT { PARSER_RUN, PARSER_STOP }
        public enum pdlT { PDL_UNKNOWN, PDL_PCL, PDL_PCLXL, PDL_PS, PDL_HPGL, PDL_PDF, PDL_XPS, PDL_TEXT, PDL_ESCP, PDL_RPCS, PDL_UNSUPPORTED }
        public enum duplexT { DUPLEX_UNKNOWN, DUPLEX_NO, DUPLEX_YES }
        /// <summary>
        /// Black-and-white is 0 and "not known yet" lies below it: "> 0" means colour, and a
        /// colour finding that is only black-and-white so far still lets other evidence decide.
        /// </summary>
        public enum colorT { COLOR_UNKNOWN = -1, COLOR_BW, COLOR_RGB, COLOR_CMYK }
        public enum paperT
        {
            PAPER_DEFAULT, PAPER_A0, PAPER_A1, PAPER_A2, PAPER_A3, PAPER_A4, PAPER_A5, PAPER_B4, PAPER_B5, PAPER_ISOB4, PAPER_ISOB5,
            PAPER_LETTER, PAPER_LEGAL, PAPER_EXECUTIVE, PAPER_COM10, PAPER_MONARCH, PAPER_DL,
            PAPER_ANSIC, PAPER_ANSID, PAPER_ANSIE, PAPER_ARCHC, PAPER_ARCHD, PAPER_ARCHE
        }
        public enum creatorT { CREATOR_UNKNOWN, CREATOR_WIN2K, CREATOR_WIN98, CREATOR_SW2000, CREATOR_GSPS_W2K, CREATOR_KYOCERA, CREATOR_SHARP, CREATOR_SAP_SCRIPT, CREATOR_OPENOFFICE }
        public enum targetT { TARGET_HP, TARGET_KYOCERA_COLOR }
        public enum pcl5TextParseT { ONE_CHAR, ONE_OR_TWO_CHAR, BIT8_CHAR }
        public enum typeT
        {
            ONE, TWO,
            LANGUAGE, UELBEGINJOB, UELENDJOB, ENTERPJL, ENTERPS, ENTERHPGL, ENTERPCL, ENTERPCLXL, START_PDF, START_XPS, START_ESCP,
            PJLDUPLEX, OCE_DUPLEX, PJLCOLOR, PJLCOLOR1, PJLGRAY, PJLCOPIES, PJLPAPER, PJLPAPERLENGTH, PJLPAPERWIDTH, OCE_COPIES, NUP,
            PJL_KONICA, PJLXEROX_WC, PJLXEROX_PHASER, PJL_SHARP, TEXTLF, TEXTFF,
            PSCREATOR, PSTARGET, PSBEGINSETUP, PSENDSETUP, PSDUPLEX, PSNUP, PSCOPIES, PSPAPER, PSNEWPAGE, PSSETPAGE, PSENDPAGE,
            PSIM1_color, PSIM1_doNimage, PSIM2_doclutimage, PSIM3_beginjpeg, PSIM4_BI_DEF, PSIM4_EI_DEF, PSIM4_begin, PSIM5_pdfimage,
            PSSETCOLOR, PSSETCOLOR_BIN, PSSETCOLOR2, PSSETCMYK, PSSETCMYK2, PS_RGBCOLOR, PS_RGBCOLOR_DEF, PS_SETCOLOR_DEF, PS_SETCMYK_DEF,
            PS_PROCESSCOLORS, PS_COLOR_SCR, PS_COLORASGRAY, PS_HPCOLORMODE, PS_COLORMODEL, PS_XEROX_Booklet,
            HPGLNUMBERPEN, HPGLPENCOLOR, HPGLSETPEN, HPGLPENDOWN, HPGLPLOTSIZE, HPGLPAGE
        }

        /// <summary>A keyword or value (ASCII bytes) and what it stands for.</summary>
        public class ValueT<T>
        {
            public T Type;
            public byte[] Data;
            public ValueT(T type, string data) { Type = type; Data = Encoding.ASCII.GetBytes(data); }
        }
        public class PStringT : ValueT<typeT>
        {
            /// <summary>Bytes of Data matched so far, for callers that scan for an end marker.</summary>
            public int Match;
            public PStringT(typeT type, string data) : base(type, data) { }
        }
        public class duplexValueT : ValueT<duplexT> { public duplexValueT(duplexT type, string data) : base(type, data) { } }
        public class targetValueT : ValueT<targetT> { public targetValueT(targetT type, string data) : base(type, data) { } }

        /// <summary>
        /// Name (a JobInformation.PaperSize name), portrait size in points, and the PCL 5
        /// (ESC &amp;l#A) and PCL XL (MediaSize enumeration) codes; NONE where a language has none.
        /// </summary>
        public class paperSizeT
        {
            public const UInt32 NONE = UInt32.MaxValue;
            public byte[] Name;
            public paperT Type;
            public int Xsize, Ysize;
            public UInt32 PCLId, PCLXLId;
            /// <summary>Text lines at 6 lines per inch with the default half-inch top and bottom margins.</summary>
            public UInt32 LinesPerPage { get { return (UInt32)(Ysize / 12 - 6); } }
            public paperSizeT(string name, paperT type, int x, int y, UInt32 pcl, UInt32 pclxl)
            {
                Name = Encoding.ASCII.GetBytes(name); Type = type; Xsize = x; Ysize = y; PCLId = pcl; PCLXLId = pclxl;
            }
        }

        public class pcl5PaletteT
        {
            public byte Bits;
            public colorT Color;
            public colorT[] Map = new colorT[256];
        }

        // Ring between Data and the parser thread, and its signalling
        public stateT state;
        public Thread parser;
        public byte[] FiFo = new byte[1048576];
        public UInt32 ReadP, WriteP;
        public AutoResetEvent ReadEvent = new AutoResetEvent(false), WriteEvent = new AutoResetEvent(false), EndEvent = new AutoResetEvent(false);
        public int ReadWait, WriteWait, EndWait;
        public UInt32 ReadWaitCount, WriteWaitCount, DataSize, TotalSize, AbsPos;
        /// <summary>The last 1000 bytes read, PSfifoP on the newest.</summary>
        public byte[] PSFiFo = new byte[1000];
        public UInt32 PSfifoP;

        // Findings
        public pdlT PDLType;
        public UInt32 Copies = 1, NewPages, LineFeeds, EmptyLastPages, SetPage, EndPage, Nup, AbsPosOfEndSetup, PJLPaperLength, PJLPaperWidth;
        public int PageCountStatus;
        public bool PrintOnPage, LastPageEmpty, BookLet;
        public duplexT Duplex;
        public paperT MediaType;
        public creatorT Creator;
        public targetT TargetDevice;
        public colorT Color_PJL = colorT.COLOR_UNKNOWN, Color_scol = colorT.COLOR_UNKNOWN, Color_PSImage = colorT.COLOR_UNKNOWN,
            Color_pcl5 = colorT.COLOR_UNKNOWN, Color_pcl6 = colorT.COLOR_UNKNOWN, Color_HPGL = colorT.COLOR_UNKNOWN;
        public bool Color_PjlForceBW, Color_PSImage1, Color_PSImage2, Color_PSImage3, Color_PSImage4, Color_PSImage5,
            Color_scol_4digit, Color_SCR, Color_ColorAsGray;
        public bool PSSetColorDef, PSRGBColorDef, PSSetCMYKDef;
        public bool[] PSIM4Def = new bool[2];
        public UInt32 pcl6PageCopies = 1, pcl6VUDataSize;
        public colorT pcl6ColorSpace = colorT.COLOR_UNKNOWN;
        public pcl5TextParseT pcl5TextParse;
        public pcl5PaletteT[] pcl5Palette = new pcl5PaletteT[255];
        public byte pcl5CurrPalette;
        public colorT pcl5ForeGround;
        public byte[] pcl5Red = new byte[50], pcl5Green = new byte[50], pcl5Blue = new byte[50];
        public colorT[] HPGLPenTab = new colorT[50];
        public int HPGLCurrentPen = -1;

        // Wrapper records in front of the job: -1 while undecided
        public int CanonPreParseEnabled = -1;
        public byte[] CanonHeader = new byte[20], CanonData = new byte[64];
        public int CanonHeaderSize, CanonMissingSize, CanonDataSize, CanonDuplex;
        public UInt32 CanonCopies = 1;

        // Keyword tables
        public PStringT[] InitTab =
        {
            new PStringT(typeT.LANGUAGE, "@PJL ENTER LANGUAGE"),
            new PStringT(typeT.PJLCOPIES, "@PJL SET COPIES"),
            new PStringT(typeT.PJLCOPIES, "@PJL SET QTY"),
            new PStringT(typeT.PJLDUPLEX, "@PJL SET DUPLEX"),
            new PStringT(typeT.PJLCOLOR, "@PJL SET RENDERMODE"),
            new PStringT(typeT.PJLPAPER, "@PJL SET PAPER"),
            new PStringT(typeT.ENTERPS, "%!PS"),
            new PStringT(typeT.START_PDF, "%PDF"),
            new PStringT(typeT.START_XPS, "PK\u0003\u0004"),
            new PStringT(typeT.ENTERPCL, "\u001BE"),
            new PStringT(typeT.ENTERHPGL, "\u001B%0B"),
            new PStringT(typeT.ENTERHPGL, "\u001B%1B"),
            new PStringT(typeT.ENTERPCLXL, ") HP-PCL XL"),
            new PStringT(typeT.START_ESCP, "\u001B@"),
        };
        public PStringT[] PSTab =
        {
            new PStringT(typeT.PSCREATOR, "%%Creator:"),
            new PStringT(typeT.PSTARGET, "%%TargetDevice:"),
            new PStringT(typeT.PSENDSETUP, "%%EndSetup"),
            new PStringT(typeT.PS_PROCESSCOLORS, "%%DocumentProcessColors:"),
            new PStringT(typeT.PSDUPLEX, "*Duplex"),
            new PStringT(typeT.PSDUPLEX, "/Duplex"),
            new PStringT(typeT.PSCOPIES, "/#copies"),
            new PStringT(typeT.PSCOPIES, " NumCopies"),
            new PStringT(typeT.PSCOPIES, "numcopies"),
            new PStringT(typeT.PSCOPIES, "%%KcCopies:"),
            new PStringT(typeT.PSPAPER, "*PageSize"),
            new PStringT(typeT.PSPAPER, "/PageSize"),
            new PStringT(typeT.PSSETPAGE, "%%Page:"),
            new PStringT(typeT.PSENDPAGE, "%%Pages:"),
            new PStringT(typeT.PSNEWPAGE, "showpage"),
            new PStringT(typeT.PSSETCOLOR, "setrgbcolor"),
            new PStringT(typeT.PSSETCMYK, "setcmykcolor"),
            new PStringT(typeT.PSIM1_doNimage, "doNimage"),
        };
        public PStringT[] HPGLTab =
        {
            new PStringT(typeT.HPGLNUMBERPEN, "NP"),
            new PStringT(typeT.HPGLPENCOLOR, "PC"),
            new PStringT(typeT.HPGLSETPEN, "SP"),
            new PStringT(typeT.HPGLPENDOWN, "PD"),
            new PStringT(typeT.HPGLPAGE, "PG"),
        };
        public PStringT[] ParseTab;

        /// <summary>Values of PJL ENTER LANGUAGE, compared without regard to case.</summary>
        public ValueT<pdlT>[] lang =
        {
            new ValueT<pdlT>(pdlT.PDL_PCL, "PCL"), new ValueT<pdlT>(pdlT.PDL_PCLXL, "PCLXL"), new ValueT<pdlT>(pdlT.PDL_PS, "POSTSCRIPT"),
            new ValueT<pdlT>(pdlT.PDL_PDF, "PDF"), new ValueT<pdlT>(pdlT.PDL_HPGL, "HPGL2"), new ValueT<pdlT>(pdlT.PDL_XPS, "XPS"),
            new ValueT<pdlT>(pdlT.PDL_RPCS, "RPCS"),
        };
        public ValueT<duplexT>[] dupl = { new ValueT<duplexT>(duplexT.DUPLEX_YES, "ON"), new ValueT<duplexT>(duplexT.DUPLEX_NO, "OFF") };
        public ValueT<colorT>[] color = { new ValueT<colorT>(colorT.COLOR_RGB, "COLOR"), new ValueT<colorT>(colorT.COLOR_BW, "GRAYSCALE") };
        /// <summary>Whole %%Creator: lines.</summary>
        public ValueT<creatorT>[] creator =
        {
            new ValueT<creatorT>(creatorT.CREATOR_WIN2K, "PScript5.dll Version 5.2.2"), new ValueT<creatorT>(creatorT.CREATOR_WIN2K, "PScript5.dll Version 5.2"),
        };
        public paperSizeT[] paper =
        {
            new paperSizeT("A4", paperT.PAPER_A4, 595, 842, 26, 2),
            new paperSizeT("LETTER", paperT.PAPER_LETTER, 612, 792, 2, 0),
            new paperSizeT("LEGAL", paperT.PAPER_LEGAL, 612, 1008, 3, 1),
            new paperSizeT("EXECUTIVE", paperT.PAPER_EXECUTIVE, 522, 756, 1, 3),
            new paperSizeT("EXEC", paperT.PAPER_EXECUTIVE, 522, 756, 1, 3),
            new paperSizeT("A3", paperT.PAPER_A3, 842, 1191, 27, 5),
            new paperSizeT("A5", paperT.PAPER_A5, 420, 595, 25, 16),
            new paperSizeT("B4", paperT.PAPER_B4, 729, 1032, 46, 10),
            new paperSizeT("B5", paperT.PAPER_B5, 516, 729, 45, 11),
            new paperSizeT("COM10", paperT.PAPER_COM10, 297, 684, 81, 6),
            new paperSizeT("MONARCH", paperT.PAPER_MONARCH, 279, 540, 80, 7),
            new paperSizeT("DL", paperT.PAPER_DL, 312, 624, 90, 9),
            new paperSizeT("A0", paperT.PAPER_A0, 2384, 3370, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("A1", paperT.PAPER_A1, 1684, 2384, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("A2", paperT.PAPER_A2, 1191, 1684, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("ISOB4", paperT.PAPER_ISOB4, 709, 1001, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("ISOB5", paperT.PAPER_ISOB5, 499, 709, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("ANSIC", paperT.PAPER_ANSIC, 1224, 1584, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("ANSID", paperT.PAPER_ANSID, 1584, 2448, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("ANSIE", paperT.PAPER_ANSIE, 2448, 3168, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("ARCHC", paperT.PAPER_ARCHC, 1296, 1728, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("ARCHD", paperT.PAPER_ARCHD, 1728, 2592, paperSizeT.NONE, paperSizeT.NONE),
            new paperSizeT("ARCHE", paperT.PAPER_ARCHE, 2592, 3456, paperSizeT.NONE, paperSizeT.NONE),
        };

        public DS()
        {
            for (int i = 0; i < pcl5Palette.Length; i++)
                pcl5Palette[i] = new pcl5PaletteT();
        }

        // Matcher: an Aho-Corasick automaton over the keywords of one table
        private List<Dictionary<byte, int>> next;
        private int[] fail, found;
        private int node;

        /// <summary>Makes findNext look for the keywords of tab, starting afresh.</summary>
        public void buildParserTree(PStringT[] tab)
        {
            next = new List<Dictionary<byte, int>> { new Dictionary<byte, int>() };
            var hit = new List<int> { -1 };
            for (int i = 0; i < tab.Length; i++)
            {
                int s = 0, t;
                foreach (byte b in tab[i].Data)
                {
                    if (!next[s].TryGetValue(b, out t))
                    {
                        next[s][b] = t = next.Count;
                        next.Add(new Dictionary<byte, int>());
                        hit.Add(-1);
                    }
                    s = t;
                }
                if (hit[s] < 0)
                    hit[s] = i;
            }
            // Breadth first, so that the fallback of every state (the longest proper suffix of its
            // path that is also a path) is known before the states below it.
            fail = new int[next.Count];
            found = hit.ToArray();
            var queue = new Queue<int>(next[0].Values);
            while (queue.Count > 0)
            {
                int s = queue.Dequeue();
                if (found[s] < 0)
                    found[s] = found[fail[s]];
                foreach (var e in next[s])
                {
                    int r = fail[s], t;
                    while (r != 0 && !next[r].ContainsKey(e.Key))
                        r = fail[r];
                    fail[e.Value] = next[r].TryGetValue(e.Key, out t) ? t : 0;
                    queue.Enqueue(e.Value);
                }
            }
            node = 0;
        }

        /// <summary>
        /// Feeds one byte. Returns the index in the table of the keyword that ends with it (the
        /// longest one), or -1. After a hit the search starts afresh with the next byte.
        /// </summary>
        public int findNext(byte ch)
        {
            int t;
            while (!next[node].TryGetValue(ch, out t))
            {
                if (node == 0)
                    return -1;
                node = fail[node];
            }
            node = t;
            if (found[node] < 0)
                return -1;
            node = 0;
            return found[t];
        }
    }
}
