using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;

using SimpleLog;

using JobInformation;

namespace PixParser
{
    public class DSParser
    {
        /// <summary>
        /// parseESC returns a literal 0 after a reset and at its normal end, and ParserPCL reads
        /// that as PCL context, so this value has to stay 0.
        /// </summary>
        private const int PCL_CONTEXT = 0; // do not change this one
        /// <summary>
        /// parseESC returns this value when it sees the UEL escape, and ParserPCL then returns to
        /// ParserRun; no loop keeps it as its running context.
        /// </summary>
        private const int UEL_CONTEXT = 1; // This is not a real constant, it's just used in a switch construct
        /// <summary>
        /// While ParserPCL's Context holds this value, bytes are read by ParserHPGL rather than by
        /// GetFifo.
        /// </summary>
        private const int HPGL_CONTEXT = 2;

        /// <summary>
        /// Holds all state that the producer thread and the parser thread share: the ring and its
        /// pointers, the wait events and flags, the pattern tables, and every result counter and
        /// flag that Stop reads.
        /// </summary>
        public DS pData;

        public DSParser()
        {
            // Stop closes the wait handles held in this object and nothing here reopens them, so
            // one DSParser serves one job.
            pData = new DS();
        }

        // ########################################################################
        // Helper functions

        private uint min(uint n1, uint n2)
        {
            // Clamps copy lengths in Data to the smaller of the free ring space and the input
            // still to queue.
            return n1 <= n2 ? n1 : n2;
        }

        /// <summary>
        /// Counts the bytes before the first zero. The caller must pass an array that holds a zero
        /// byte, because the loop stops only there.
        /// </summary>
        private int strlen(byte[] n)
        {
            int len = 0;

            while (n[len] != 0)
            {
                len++;
            }

            return len;
        }

        /// <summary>
        /// Compares two zero-terminated byte strings, case-sensitive. Returns -1 if either is null.
        /// Every caller only tests the result for 0 or not 0.
        /// </summary>
        private int strcmp(byte[] n1, byte[] n2)
        {
            if ((n1 == null) || (n2 == null))
            {
                return -1;
            }

            int i = 0;
            int result = 0;

            // The subtraction runs before the zero checks, so a byte that differs ends the loop
            // with a non-zero result even when one of the two bytes is the terminator.
            while (i < n1.Length && i < n2.Length && (result = n1[i] - n2[i]) == 0 && n1[i] != 0 && n2[i] != 0)
            {
                i++;
            }
            // When no byte differed, the result is 0 only if both strings end at index i, either
            // at a zero byte or at the array end. Example: {'a','b'} against {'a','b',0,0} gives
            // 0, while {'a','b'} against {'a','b','c'} falls through and returns 1.
            if (result < 0)
            {
                result = -1;
            }
            else if (result > 0)
            {
                result = 1;
            }
            else if ((i < n1.Length && n1[i] == 0) || (i == n1.Length))
            {
                if ((i < n2.Length && n2[i] == 0) || (i == n2.Length))
                {
                    return 0;
                }
            }

            return 1;
        }

        /// <summary>
        /// Case-insensitive form of strcmp, used for paper names and language names, so that a
        /// value such as "a4" matches a table entry "A4".
        /// </summary>
        private int stricmp(byte[] n1, byte[] n2)
        {
            if ((n1 == null) || (n2 == null))
            {
                return -1;
            }

            int i = 0;
            int result = 0;

            while (i < n1.Length && i < n2.Length && n1[i] != 0 && n2[i] != 0)
            {
                int c1;
                int c2;

                // Only ASCII A–Z are folded, by adding the 32 between 'a' and 'A'. All other
                // bytes, including non-ASCII bytes, are compared as they are.
                c1 = n1[i] >= 'A' && n1[i] <= 'Z' ? n1[i] + ('a' - 'A') : n1[i];
                c2 = n2[i] >= 'A' && n2[i] <= 'Z' ? n2[i] + ('a' - 'A') : n2[i];
                if ((result = c1 - c2) != 0)
                {
                    break;
                }
                i++;
            }
            if (result < 0)
            {
                result = -1;
            }
            else if (result > 0)
            {
                result = 1;
            }
            else if ((i < n1.Length && n1[i] == 0) || (i == n1.Length))
            {
                // As in strcmp, the strings are equal only when both end at the same index. One
                // ending earlier than the other gives 1.
                if ((i < n2.Length && n2[i] == 0) || (i == n2.Length))
                {
                    return 0;
                }
            }

            return 1;
        }

        /// <summary>
        /// Compares exactly len bytes with no terminator check; both arrays must hold at least len
        /// bytes. ParserPCLXL uses it to require that its header line starts with the expected
        /// prefix.
        /// </summary>
        private int memcmp(byte[] n1, byte[] n2, int len)
        {
            if ((n1 == null) || (n2 == null))
            {
                return -1;
            }

            int i = 0;
            int result = 0;

            while (i < len && (result = n1[i] - n2[i]) == 0)
            {
                i++;
            }
            if (result < 0)
            {
                result = -1;
            }
            else if (result > 0)
            {
                result = 1;
            }
            return result;
        }

        private void memset(byte[] dst, byte value, int size)
        {
            // Fills the first size bytes. parseESC uses it to clear the stored red, green and blue
            // texts after each palette assignment.
            for (int i = 0; i < size; dst[i++] = value) ;
        }


        private void strcpy(byte[] pDst, byte[] pSrc)
        {
            int i = 0;
            // Copies through and including the first zero of pSrc, so pSrc must contain a zero and
            // pDst must have room for it. This is why PSSetColor appends "\0" to its converted
            // numbers.
            while ((pDst[i] = pSrc[i]) != 0)
            {
                i++;
            }
        }


        private byte[] trim(byte[] src)
        {
            // Stops at the first zero, or at the array end if there is none. The returned array
            // then holds only the text bytes, with no zero padding handed on to
            // Encoding.GetString.
            int len = 0;
            while (len < src.Length && src[len] != 0) len++;

            byte[] dst = new byte[len];
            System.Array.Copy(src, dst, len);
            return dst;
        }


        private byte[] newbyte(int size)
        {
            // The zero fill lets any unwritten tail of the buffer act as the terminator that
            // strlen, strcmp and trim look for.
            byte[] value = new byte[size];
            for (int i = 0; i < size; i++)
            {
                value[i] = 0;
            }
            return value;
        }


        // ########################################################################

        public void Start()
        {

            // The state is set before the thread starts, so the parser thread's waits on an empty
            // ring last for as long as more input can arrive.
            pData.state = DS.stateT.PARSER_RUN;
            // The thread runs ParserRun until GetFifo ends the parse at the end of input after
            // Stop.
            pData.parser = new Thread(new ThreadStart(ParserRun));
            pData.parser.Name = "Parser Thread";
            pData.parser.Start();
        }

        public int Data(byte[] Buffer, int Length)
        {
            // n counts the bytes of the chunk already copied into the ring. It is compared with
            // size to decide whether this call may return.
            UInt32 n = 0;
            // size starts as Length. The pre-parse stage can lower it to the count of payload
            // bytes it moved to the front of Buffer.
            UInt32 size = (uint)Length;

            // Returns 1 without queuing when pData is missing, and 0 on every other return path.
            if (pData == null)
                return 1;

            // A value of -1 means the stream type is not decided yet. The header test holds bytes
            // until 20 have arrived across calls, and while it waits it sets size to 0.
            if (pData.CanonPreParseEnabled == -1)
            {
                pData.CanonPreParseEnabled = CanonPreParseTest(Buffer, ref size);
                // The short chunk was kept for the header test and nothing is queued, but
                // TotalSize still counts it.
                if (size == 0)
                {
                    pData.TotalSize += (uint)Buffer.Length;
                    return 0;
                }
            }

            // For a detected vendor stream, every chunk, including the one that completed the
            // test, is filtered. Buffer is rewritten in place with the kept payload bytes, and
            // size becomes their count.
            if (pData.CanonPreParseEnabled == 1)
            {
                CanonPreParse(Buffer, ref size);
                if (size == 0)
                {
                    pData.TotalSize += (uint)Buffer.Length;
                    return 0;
                }
            }

            // The outer loop repeats after each wait on WriteEvent until the whole chunk is in the
            // ring.
            while (true)
            {
                try
                {
                    while (true)
                    {
                        UInt32 free;

                        // Here free first holds the number of bytes queued, which is WriteP minus
                        // ReadP with wraparound. Example: ReadP 1048000 and WriteP 100 give
                        // 1048576 - 1047900 = 676 queued.
                        if (pData.WriteP < pData.ReadP)
                        {
                            free = 1048576 - (pData.ReadP - pData.WriteP);
                        }
                        else
                        {
                            free = pData.WriteP - pData.ReadP;
                        }
                        // 1048575 queued means the ring is full. One slot always stays empty, so
                        // that ReadP == WriteP can only mean empty. The loop is left here so the
                        // writer can wait.
                        if (free == 1048576 - 1) // Write nothing until Fifo is empty
                        {
                            break;
                        }
                        // Turns the queued count into writable space. Example: 676 queued gives
                        // 1048576 - 676 - 1 = 1047899 free bytes.
                        free = 1048576 - free - 1;
                        UInt32 len = min(free, size - n);
                        // The copy is split at the physical end of the ring: toEnd bytes go up to
                        // index 1048575 and the rest wraps to index 0. Example: WriteP 1048570 and
                        // len 10 copy 6 bytes, then 4 bytes at the start.
                        UInt32 toEnd = min(len, 1048576 - pData.WriteP);

                        Array.Copy(Buffer, n, pData.FiFo, pData.WriteP, toEnd);
                        // The modulo brings WriteP back to 0 when toEnd lands exactly on the end
                        // of the ring.
                        pData.WriteP = (pData.WriteP + toEnd) % 1048576;
                        n += toEnd;

                        if (len > toEnd)
                        {
                            Array.Copy(Buffer, n, pData.FiFo, pData.WriteP, (len - toEnd));
                            pData.WriteP = (pData.WriteP + (len - toEnd)) % 1048576;
                            n += (len - toEnd);
                        }

                        // The inner loop ends once the whole chunk is queued. If the ring filled
                        // first, the free check above ends it on the next pass.
                        if (n >= size) // End
                        {
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // An exception from the copies is only logged, and the code then goes on to
                    // the hand-off below with n as far as it got.
                    Log.Error("Parser: Fatal Error");
                }

                // The parser sets ReadWait around its wait in GetFifo, so it is woken only when it
                // may be blocked on an empty ring.
                if (pData.ReadWait != 0)
                {
                    pData.ReadEvent.Set();
                }
                // Once everything is queued, DataSize adds the bytes that entered the ring and
                // TotalSize adds the raw chunk length, which includes any header bytes that were
                // stripped.
                if (n == size)
                {
                    pData.DataSize += size;
                    pData.TotalSize += (uint)Buffer.Length;
                    return 0;
                }

                // The ring is full before the chunk is done. WriteWait tells GetFifo to signal
                // WriteEvent once the queue falls under half the ring, and this thread blocks
                // until that happens.
                pData.WriteWaitCount++;
                pData.WriteWait = 1;
                pData.WriteEvent.WaitOne();
                pData.WriteWait = 0;
            }
        }

        /// <summary>
        /// Ends the job and fills info. It must be called once, after the last Data call, because
        /// it closes the events at the end.
        /// </summary>
        public void Stop(JobInfo info)
        {
            if (pData == null)
                return;

            // The state changes before ReadEvent is set, so the woken parser sees STOP. Once the
            // ring is empty, GetFifo raises EndEvent and ends the parse.
            pData.state = DS.stateT.PARSER_STOP;
            pData.ReadEvent.Set();
            pData.EndWait = 1;

            while (true)
            {
                // EndEvent is raised only by GetFifo at the end of the parse. The wait repeats if
                // the ring still holds bytes when the thread wakes.
                pData.EndEvent.WaitOne();
                if (pData.ReadP == pData.WriteP)
                    break;
            }
            pData.EndWait = 0;

            // JobEnded true selects the end-of-job PostScript rule, under which a trailer page
            // count wins over other counts.
            info.pageCount = (int)this.CalculatePages(true);
            try
            {
                // Enum.Parse is case-sensitive, so the table name must match a PaperSize member
                // exactly. Any exception, whether from a name with no matching member or from a
                // null name because the media type has no table entry, gives UNKNOWN.
                info.paperSize = (JobInformation.PaperSize)Enum.Parse(typeof(JobInformation.PaperSize), Encoding.UTF8.GetString(FindPaperName(pData.MediaType)));
            }
            catch (Exception)
            {
                info.paperSize = JobInformation.PaperSize.UNKNOWN;
            }


            info.duplex = (pData.Duplex == DS.duplexT.DUPLEX_YES);

            // For vendor streams, a header record can also carry duplex: a stored value above 1
            // counts as duplex, and 0 or 1 do not.
            if (info.duplex == false && pData.CanonPreParseEnabled == 1)
            {
                info.duplex = pData.CanonDuplex>1;
            }

            // Every type not listed here, such as HP-GL, RPCS, ESC/P or unsupported, maps to
            // UNKNOWN.
            switch (pData.PDLType)
            {
                case DS.pdlT.PDL_PCL:
                    info.pdl = JobInformation.JobPDL.PCL5;
                    break;
                case DS.pdlT.PDL_PS:
                    info.pdl = JobInformation.JobPDL.POSTSCRIPT;
                    break;
                case DS.pdlT.PDL_PCLXL:
                    info.pdl = JobInformation.JobPDL.PCLXL;
                    break;
                case DS.pdlT.PDL_XPS:
                    info.pdl = JobInformation.JobPDL.XPS;
                    break;
                case DS.pdlT.PDL_PDF:
                    info.pdl = JobInformation.JobPDL.PDF;
                    break;
                case DS.pdlT.PDL_TEXT:
                    info.pdl = JobInformation.JobPDL.TEXT;
                    break;
                default:
                    info.pdl = JobInformation.JobPDL.UNKNOWN;
                    break;
            }

            // info.color is set when the colorT result from CalculateColor compares above zero.
            info.color = (CalculateColor() > 0);

            // The copies are written only when above 1, so a single-copy job leaves info.copies as
            // the caller set it. A PCL XL per-page copies value above 1 takes precedence over the
            // job copies.
            if (pData.Copies > 1)
            {
                info.copies = (int)pData.Copies;
            }
            if (pData.pcl6PageCopies > 1)
            {
                info.copies = (int)pData.pcl6PageCopies;
            }

            // The handles are closed last, after the parser thread has finished with them. No Data
            // or Stop call may follow.
            pData.ReadEvent.Close();
            pData.WriteEvent.Close();
            pData.EndEvent.Close();
        }

        /// <summary>
        /// Removes one byte from the ring and returns it, blocking while the ring is empty. Every
        /// sub-parser reads through this method, so this is also where the whole parse ends after
        /// Stop.
        /// </summary>
        private byte GetFifo()
        {
            while (true)
            {
                if (pData.ReadP != pData.WriteP)
                {
                    byte ch = pData.FiFo[pData.ReadP];

                    // The read pointer wraps from the last slot back to 0.
                    if (pData.ReadP == 1048576 - 1)
                    {
                        pData.ReadP = 0;
                    }
                    else
                    {
                        pData.ReadP = pData.ReadP + 1;
                    }
                    // AbsPos counts every byte consumed since the start. ParserRun uses it to see
                    // whether a PDF or XPS signature sat at the very start, and SetPSPages uses it
                    // to measure distance from the end of setup.
                    pData.AbsPos = pData.AbsPos + 1;

                    // PSfifoP always points at the newest byte. The history keeps the last 1000
                    // bytes, which FindTwoInts, SetPSCopies and PSSetColor scan backwards from
                    // this slot.
                    if (pData.PSfifoP == 999)
                        pData.PSfifoP = 0;
                    else
                        pData.PSfifoP = pData.PSfifoP + 1;

                    pData.PSFiFo[pData.PSfifoP] = ch;

                    // The writer is woken only when the queue drops below half the ring, so it
                    // refills in large steps rather than one byte at a time. Example: with 600000
                    // bytes queued it stays asleep, and at 524287 it is signalled.
                    if (pData.WriteWait != 0 && pData.state == DS.stateT.PARSER_RUN) // Start writer again
                    {
                        // As in Data, free holds the number of bytes queued here, not the space
                        // left.
                        UInt32 free;

                        if (pData.WriteP < pData.ReadP)
                        {
                            free = 1048576 - (pData.ReadP - pData.WriteP);
                        }
                        else
                        {
                            free = pData.WriteP - pData.ReadP;
                        }

                        if (free < 1048576 / 2)
                        {
                            pData.WriteEvent.Set();
                        }
                    }

                    return ch;
                }
                else
                {
                    if (pData.state == DS.stateT.PARSER_STOP)
                    {
                        // At end of input after Stop, the parser thread signals Stop and ends
                        // itself. The ThreadInterruptedException unwinds through every sub-parser up
                        // to ParserRun. This is the only way the parse loops end.
                        Thread thread = pData.parser;
                        pData.EndEvent.Set();
                        throw new ThreadInterruptedException();
                    }
                    // Waits for the writer's ReadEvent. The loop ends when bytes arrive or the
                    // state leaves RUN, and the outer loop then retries, taking the stop path if
                    // the ring is still empty.
                    do
                    {
                        pData.ReadWaitCount++;
                        pData.ReadWait = 1;
                        pData.ReadEvent.WaitOne();
                        pData.ReadWait = 0;
                        if (pData.WriteP != pData.ReadP)
                        {
                            break;
                        }
                    } while (pData.state == DS.stateT.PARSER_RUN);
                }
            }
        }

        private byte LookFifo()
        {

            // The callers that need to see a byte without taking it are the '%' checks in
            // ParserRun, the line-end skip in GetPJLParm, and the loop test in parseESC.
            do
            {
                // Peeks at the next byte without advancing ReadP, waiting while the ring is empty
                // and the parser runs (after Stop the next GetFifo ends the parse).
                if (pData.WriteP == pData.ReadP && pData.state == DS.stateT.PARSER_RUN)
                {
                    pData.ReadWait = 1;
                    pData.ReadEvent.WaitOne();
                    pData.ReadWait = 0;
                }
            } while (pData.WriteP == pData.ReadP && pData.state == DS.stateT.PARSER_RUN);

            // After Stop with an empty ring, this returns whatever byte sits at ReadP. The
            // caller's next GetFifo then ends the parse.
            return pData.FiFo[pData.ReadP];

        }

        private DS.paperT FindPaperByName(byte[] PaperName)
        {
            // Case-insensitive, and the first table entry that matches wins. The comparison stops
            // at a zero byte, so a zero-padded read buffer still matches its name.
            var found = pData.paper.Where(p => stricmp(p.Name, PaperName) == 0);

            if (found.Any())
            {
                return found.First().Type;
            }
            return DS.paperT.PAPER_DEFAULT;
        }

        private DS.paperT FindPaperByPCLID(UInt32 ID)
        {
            // Maps a numeric paper id from a PCL escape to a table entry. An unknown id gives
            // PAPER_DEFAULT.
            var found = pData.paper.Where(p => p.PCLId == ID);

            if (found.Any())
            {
                return found.First().Type;
            }
            return DS.paperT.PAPER_DEFAULT;
        }

        private DS.paperT FindPaperByPCLXLID(UInt32 ID)
        {
            // Same lookup as the PCL one, but on the PCL XL id column. GetDataAttr tries it only
            // after a name lookup found nothing.
            var found = pData.paper.Where(p => p.PCLXLId == ID);

            if (found.Any())
            {
                return found.First().Type;
            }
            return DS.paperT.PAPER_DEFAULT;
        }

        private UInt32 FindLinesPerPage(DS.paperT ID)
        {
            // Used only for PCL and text page estimates when no form feeds were counted. A media
            // type missing from the table falls back to 66 lines.
            var found = pData.paper.Where(p => p.Type == ID);
            if (found.Any())
            {
                return found.First().LinesPerPage;
            }
            return 66;
        }

        private byte[] FindPaperName(DS.paperT ID)
        {
            // Returns null when the type has no entry. Stop relies on its catch to turn that case
            // into UNKNOWN.
            var found = pData.paper.Where(p => p.Type == ID);

            if (found.Any())
            {
                return found.First().Name;
            }
            return null;
        }


        private void GetPJLParm(byte[] Data, int Size, bool bEqualSign = true)
        {
            // Reads the value after a matched PJL keyword into Data as a zero-terminated string.
            // Example: " = A4\r\n" leaves "A4" in Data and consumes the CR and the LF.
            byte ch = 0;
            // Data starts out empty, so a caller that finds no '=' gets an empty string and not
            // the previous value.
            Data[0] = 0;
            do
            {
                ch = GetFifo();
            } while (ch == ' ');
            if (bEqualSign)
            {
                // The byte that was not '=' is still consumed. SetOceCopies passes false because
                // its value follows with no '='.
                if (ch != '=') //if end of string found return with empty string
                    return;
                do
                {
                    ch = GetFifo();
                } while (ch == ' ');
            }
            int i = 1;
            Data[0] = ch;
            // The token ends at CR, LF or space, or when Size bytes have been stored. In the last
            // case the final stored byte is overwritten by the terminator, so at most Size-1 bytes
            // are kept.
            while (ch != 10 && ch != 13 && ch != ' ' && i < Size)
            {
                ch = GetFifo();
                Data[i] = ch;
                i++;
            }
            // Overwrites the delimiter that ended the token, or on a full buffer its last byte,
            // with the terminator.
            Data[i - 1] = 0;

            // Read delimiter: look forward in fifo so we don't skip binary data.
            while (LookFifo() == '\n' || LookFifo() == '\r')
                GetFifo();
        }


        /// <summary>
        /// Always consumes Count bytes. Only the first 11 are kept, and byte 11 holds the last byte
        /// read once more than 11 arrive.
        /// </summary>
        private byte[] GetFifoCnt(UInt32 Count)
        {
            int n = 0;
            byte[] Data = newbyte(12);

            while (Count-- > 0)
            {
                Data[n] = GetFifo();
                if (n < 11)
                {
                    n++;
                }
            }
            return Data;
        }


        /// <summary>
        /// Discards Count bytes, and a Count of 0 reads nothing. It is used for PCL XL embedded
        /// data and for the size announced by attribute 146.
        /// </summary>
        private void GetAndSkipFifoCnt(UInt32 Count)
        {
            while (Count-- > 0)
            {
                GetFifo();
            }
        }


        /// <summary>
        /// Little-endian: the first byte is the low byte. Example: bytes 0x34 then 0x12 give
        /// 0x1234.
        /// </summary>
        private UInt16 GetFifo16()
        {
            UInt16 val;
            val = GetFifo();
            val += (UInt16)(GetFifo() << 8);
            return val;
        }


        /// <summary>
        /// Four bytes, with the lowest byte first, as PCL XL stores its 32-bit values.
        /// </summary>
        private UInt32 GetFifo32()
        {
            UInt32 val;
            val = GetFifo();
            val += (UInt32)(GetFifo() << 8);
            val += (UInt32)(GetFifo() << 16);
            val += (UInt32)(GetFifo() << 24);
            return val;
        }

        /// <summary>
        /// Looks backwards in the PostScript history for the two whitespace-separated tokens before
        /// the token that ends at the newest byte, and parses them as integers. num1 gets the
        /// nearer token and num2 the earlier one. Example: a history ending in " 2 3 nup" gives
        /// num1 3 and num2 2.
        /// </summary>
        private void FindTwoInts(out uint num1, out uint num2)
        {

            // itemB and itemH hold one token each. Twenty bytes is the longest token that can be
            // accepted.
            byte[] itemB = newbyte(20);
            byte[] itemH = newbyte(20);
            UInt32 step = 0;
            UInt32 h = 0;
            UInt32 b = 0;
            num1 = num2 = 0;

            // Scanning starts at the newest byte, which is the last byte of the pattern that just
            // matched.
            UInt32 j = pData.PSfifoP;
            // k is the oldest slot, one past the newest. Every scan stops there, so no walk can
            // cover the history more than once.
            UInt32 k = (j + 1) % 1000;
            // Moves back over the matched token itself to the space in front of it.
            while (pData.PSFiFo[j] != 32 && j != k) // find space
            {
                if (j != 0)
                    j -= 1;
                else
                    j = (999);
            }

            // Skips the spaces between tokens. Only byte 32 counts as a separator, so a tab or
            // line end becomes part of a token.
            while (pData.PSFiFo[j] == 32 && j != k) // find char
            {
                if (j != 0)
                    j -= 1;
                else
                    j = (999);
            }

            UInt32 i = 0;
            for (int idx = 0; idx < itemH.Length; idx++)
            {
                itemH[idx] = 0;
            }
            // Copies the token newest byte first, so itemH holds it in reverse order.
            while (pData.PSFiFo[j] != 32 && j != k && i < itemH.Length)
            {
                itemH[i] = pData.PSFiFo[j];
                i++;
                if (j != 0)
                    j -= 1;
                else
                    j = 999;
            }

            // A token that fills all 20 slots is rejected. A token that is not a number still
            // counts as found but parses to 0.
            if (i < itemH.Length)
            {
                // Reverses the token back into reading order. Example: bytes '2' then '1' read
                // backwards give "12".
                itemB = trim(itemH).Reverse().ToArray();
                int b1;
                int.TryParse(Encoding.UTF8.GetString(itemB), out b1);
                b = (UInt32)b1;
                step++;
            }

            while (pData.PSFiFo[j] == 32 && j != k) // find char
            {
                if (j != 0)
                    j -= 1;
                else
                    j = (999);
            }

            i = 0;
            for (int idx = 0; idx < itemH.Length; idx++)
            {
                itemH[idx] = 0;
            }
            while (pData.PSFiFo[j] != 32 && j != k && i < itemH.Length)
            {
                itemH[i] = pData.PSFiFo[j];
                i++;
                if (j != 0)
                    j -= 1;
                else
                    j = 999;
            }
            if (i < itemH.Length)
            {
                itemB = trim(itemH).Reverse().ToArray();
                int h1;
                int.TryParse(Encoding.UTF8.GetString(itemB), out h1);
                h = (UInt32)h1;
                step++;
            }

            // Both tokens must be found. Otherwise both outputs stay 0, which SetPSNup turns into
            // an Nup of 0, and CalculatePages treats that like 1.
            if (step == 2)
            {
                num1 = b;
                num2 = h;
            }
        }

        /// <summary>
        /// Turns the counters that the parsers kept into a page count for the job, chosen by PDL
        /// type, then scales it by the copies found in the vendor header. The result is never 0.
        /// </summary>
        private UInt32 CalculatePages(bool JobEnded)
        {
            UInt32 val = 0;
            UInt32 LinesPerPage;

            switch (pData.PDLType)
            {
                case DS.pdlT.PDL_PS:
                    {
                        // While the job is still running, a page number from the page marker wins,
                        // and otherwise the raw new-page count is used.
                        if (JobEnded == false)
                        {
                            if (pData.SetPage != 0)
                                val = pData.SetPage;
                            else
                                val = pData.NewPages;
                        }
                        else
                        {
                            // At the end of the job, a trailer page count wins whenever it is
                            // non-zero. The page marker is used only without a trailer, and
                            // NewPages only without either. Example: SetPage 5 and EndPage 7 give
                            // 7.
                            pData.PageCountStatus = 0;

                            if (pData.SetPage != 0)
                            {
                                if (pData.SetPage == pData.EndPage)
                                {
                                    val = pData.EndPage;
                                }
                                else if (pData.EndPage != 0)
                                    val = pData.EndPage;
                                else
                                    val = pData.SetPage;
                            }
                            else if (pData.EndPage != 0)
                                val = pData.EndPage;
                            else
                                val = pData.NewPages;

                        }
                    }

                    // SetPSPages sets LastPageEmpty when the last page marker came within 50 bytes
                    // of the end of setup. That page is dropped, but the count never goes below 1.
                    if ((pData.LastPageEmpty == true) && (val > 1))
                        val--;

                    if (pData.BookLet)
                    {
                        // A booklet count becomes ceil(val / 4) * 2. Example: 10 gives (1 + 2) * 2
                        // = 6, and 8 gives 4.
                        if (val > 1)
                        {
                            if (val % 4 != 0)
                            {
                                val = ((1 + (val / 4)) * 2);
                            }
                            else
                            {
                                val = ((val / 4) * 2);
                            }
                        }
                    }
                    else
                    {
                        // N-up divides the count and rounds up. Example: 7 pages with Nup 2 give 1
                        // + 3 = 4.
                        if (pData.Nup > 1)
                        {
                            if (val % pData.Nup != 0)
                            {
                                val = (1 + val / pData.Nup);
                            }
                            else
                            {
                                val = (val / pData.Nup);
                            }
                        }
                    }
                    // For the creator type tested here the count is not multiplied by Copies. All
                    // other creators multiply below, and a Copies of 0 gives 0, which the final
                    // check raises to 1.
                    if (pData.Creator == DS.creatorT.CREATOR_SAP_SCRIPT)
                    {
                        val = val;
                    }
                    else
                    {
                        val = pData.Copies * val;
                    }
                    break;
                case DS.pdlT.PDL_PCLXL:
                    pData.PageCountStatus = 0;
                    // When a per-page copies attribute above 1 was seen, the job copies are not
                    // applied on top of NewPages.
                    if (pData.pcl6PageCopies > 1)
                    {
                        val = pData.NewPages;
                    }
                    else
                    {
                        val = pData.Copies * pData.NewPages;
                    }
                    break;
                case DS.pdlT.PDL_RPCS:
                case DS.pdlT.PDL_PDF:
                case DS.pdlT.PDL_XPS:
                    // Whole-document formats get no page scan here, so the count is just the
                    // copies value.
                    val = pData.Copies;
                    break;
                case DS.pdlT.PDL_UNKNOWN:
                case DS.pdlT.PDL_UNSUPPORTED:
                default:
                    val = 1;
                    break;
                // Form feeds are used when there are any. Otherwise pages are estimated from line
                // feeds. Example: 130 line feeds, 66 lines per page and Copies 1 give 130 / 66 =
                // 1, so the result is 1 + 1 * 1 = 2.
                case DS.pdlT.PDL_PCL:
                    pData.PageCountStatus = 0;
                    if (pData.NewPages != 0)
                    {
                        val = pData.Copies * pData.NewPages;
                    }
                    else
                    {
                        LinesPerPage = FindLinesPerPage(pData.MediaType);
                        if (LinesPerPage != 0)
                            LinesPerPage = pData.LineFeeds / LinesPerPage;
                        val = 1 + pData.Copies * LinesPerPage;
                    }
                    break;
                case DS.pdlT.PDL_TEXT:
                    if (pData.NewPages != 0)
                    {
                        val = pData.Copies * pData.NewPages;
                    }
                    else
                    {
                        // Plain text uses the same estimate as PCL, but leaves PageCountStatus as
                        // it is.
                        LinesPerPage = FindLinesPerPage(pData.MediaType);
                        if (LinesPerPage != 0)
                            LinesPerPage = pData.LineFeeds / LinesPerPage;
                        val = 1 + pData.Copies * LinesPerPage;
                    }
                    break;
            }
            // For a vendor stream, the copies from the header records multiply the result, and
            // text counts as a single page before that. A header copies value of 0 ends up at 1
            // through the check below.
            if (pData.CanonPreParseEnabled == 1)
            {
                if (pData.PDLType == DS.pdlT.PDL_TEXT)
                {
                    val = 1;
                }
                val *= pData.CanonCopies;
            }

            // Guarantees at least one page for every PDL type.
            if (val == 0)
                return 1;

            return val;
        }

        /// <summary>
        /// Chooses between color and black-and-white from flags the parsers set. A PJL grayscale
        /// setting overrides everything, then evidence from the PDL itself is used, then the PJL
        /// color value, and finally an undecided value becomes black-and-white.
        /// </summary>
        private DS.colorT CalculateColor()
        {
            DS.colorT val = DS.colorT.COLOR_UNKNOWN;

            // Either PJL setting forces black-and-white, whatever the document content shows.
            if ((pData.Color_PjlForceBW == true) || (pData.Color_PJL == DS.colorT.COLOR_BW))
            {
                return DS.colorT.COLOR_BW;
            }

            switch (pData.PDLType)
            {
                case DS.pdlT.PDL_PS:
                    // The image color value is set directly by a color image match. Otherwise it
                    // is derived here from the image flags, and the first image flag counts only
                    // when four-operand color operators were seen.
                    if (pData.Color_PSImage != DS.colorT.COLOR_UNKNOWN)
                    {
                        val = pData.Color_PSImage;
                    }
                    else
                    {
                        if (pData.Color_scol_4digit)
                        {
                            pData.Color_PSImage = (pData.Color_PSImage1 || pData.Color_PSImage2 || pData.Color_PSImage3 || pData.Color_PSImage4 || pData.Color_PSImage5) ? DS.colorT.COLOR_RGB : DS.colorT.COLOR_BW;
                        }
                        else
                        {
                            pData.Color_PSImage = (pData.Color_PSImage2 || pData.Color_PSImage3 || pData.Color_PSImage4 || pData.Color_PSImage5) ? DS.colorT.COLOR_RGB : DS.colorT.COLOR_BW;
                        }
                    }
                    // Image evidence wins when it compares above zero. Otherwise the result of the
                    // operator-based color check is used.
                    val = (pData.Color_PSImage > 0) ? pData.Color_PSImage : pData.Color_scol;

                    // For the creator type tested here, a color screen match forces color.
                    if ((pData.Creator == DS.creatorT.CREATOR_KYOCERA) && pData.Color_SCR)
                    {
                        val = DS.colorT.COLOR_RGB;
                    }
                    // A color-as-gray setting, from its own pattern or from process colors of
                    // "Black", is applied last and overrides all the PostScript evidence above.
                    if (pData.Color_ColorAsGray)
                    {
                        val = DS.colorT.COLOR_BW;
                    }
                    break;
                case DS.pdlT.PDL_PCL:
                    // HP-GL pen evidence above zero takes precedence over the PCL5 palette, raster
                    // and text evidence.
                    val = (pData.Color_HPGL > 0) ? pData.Color_HPGL : pData.Color_pcl5;
                    break;
                case DS.pdlT.PDL_PCLXL:
                    val = pData.Color_pcl6;
                    break;
            }

            // When the content gave no answer, the PJL color value is used as it stands.
            if (val == DS.colorT.COLOR_UNKNOWN)
            {
                val = pData.Color_PJL;
            }

            // For the target device type matched in SetPSTarget, the value is returned as is and
            // may still be unknown.
            if (pData.TargetDevice == DS.targetT.TARGET_KYOCERA_COLOR)
                return val;

            return (val > 0) ? val : DS.colorT.COLOR_BW;
        }

        //---------------------------- Parser Functions    --------------------------------------

        private void ParserRun()
        {
            // noPS latches once a language this code only passes through is announced. After that,
            // bytes are consumed without matching, so nothing inside the payload is taken for PJL.
            bool noPS = false;

            // Installs the top-level table of PJL, UEL and language-start patterns. findNext then
            // advances through the tree built from it one byte at a time.
            pData.ParseTab = pData.InitTab;
            pData.buildParserTree(pData.InitTab);
            try
            {
                while (true)
                {
                    byte ch = GetFifo();

                    if (noPS == false)
                    {
                        // findNext returns the index of a pattern that completed on this byte, or
                        // a negative value while no pattern has completed.
                        int idx = pData.findNext(ch);
                        if (idx >= 0)
                        {
                            DS.PStringT entry = pData.ParseTab[idx];
                            switch (entry.Type)
                            {
                                case DS.typeT.LANGUAGE:
                                    // SetLanguage reads the value after the keyword and sets
                                    // PDLType. ParserPS and the pass-through parsers leave only by
                                    // exception. ParserPCL returns on UEL and ParserPCLXL on a bad
                                    // header or a switch to PCL5, and both reinstall InitTab
                                    // first, so matching can go on here.
                                    SetLanguage(entry.Data);
                                    if (pData.PDLType == DS.pdlT.PDL_PCLXL)
                                    {
                                        ParserPCLXL(false);
                                    }
                                    else if (pData.PDLType == DS.pdlT.PDL_PS)
                                    {
                                        ParserPS();
                                    }
                                    else if (pData.PDLType == DS.pdlT.PDL_PCL || pData.PDLType == DS.pdlT.PDL_HPGL)
                                    {
                                        ParserPCL();
                                    }
                                    else if (pData.PDLType == DS.pdlT.PDL_RPCS ||
                                             pData.PDLType == DS.pdlT.PDL_PDF ||
                                             pData.PDLType == DS.pdlT.PDL_ESCP ||
                                             pData.PDLType == DS.pdlT.PDL_UNSUPPORTED)
                                    {
                                        noPS = true;
                                    }
                                    break;
                                case DS.typeT.UELBEGINJOB: // do nothing, just wait for next UEL
                                    break;
                                case DS.typeT.UELENDJOB:
                                    break;
                                case DS.typeT.ENTERPJL:
                                    break;
                                case DS.typeT.ENTERPS:
                                    // A PostScript start counts only while no other language has
                                    // been fixed.
                                    if (pData.PDLType == DS.pdlT.PDL_PS || pData.PDLType == DS.pdlT.PDL_TEXT || pData.PDLType == DS.pdlT.PDL_UNKNOWN)
                                    {
                                        ParserPS();
                                    }
                                    break;
                                case DS.typeT.ENTERHPGL:
                                    // The type is set to HP-GL first, so ParserPCL begins in HP-GL
                                    // context.
                                    if (pData.PDLType == DS.pdlT.PDL_TEXT || pData.PDLType == DS.pdlT.PDL_UNKNOWN)
                                        pData.PDLType = DS.pdlT.PDL_HPGL;
                                    // Peeking leaves the byte in the ring, so when it is '%' the
                                    // table match in this loop still sees it.
                                    ch = LookFifo();
                                    if (ch != '%')//do not start pcl parser if file starts new language
                                    {
                                        if (pData.PDLType == DS.pdlT.PDL_PCL || pData.PDLType == DS.pdlT.PDL_HPGL || pData.PDLType == DS.pdlT.PDL_TEXT || pData.PDLType == DS.pdlT.PDL_UNKNOWN)
                                        {
                                            ParserPCL();
                                        }
                                    }
                                    break;
                                case DS.typeT.ENTERPCL:
                                    ch = LookFifo();
                                    if (ch != '%')
                                    {
                                        if (pData.PDLType == DS.pdlT.PDL_PCL || pData.PDLType == DS.pdlT.PDL_HPGL || pData.PDLType == DS.pdlT.PDL_TEXT || pData.PDLType == DS.pdlT.PDL_UNKNOWN)
                                        {
                                            ParserPCL();
                                        }
                                    }
                                    break;
                                case DS.typeT.START_PDF:
                                    // AbsPos is 4 only when the four-byte pattern was the first
                                    // four bytes of the stream, so a match further into a file is
                                    // ignored.
                                    if (pData.AbsPos == 4)
                                        ParserPDF();
                                    break;
                                case DS.typeT.START_XPS:
                                    if (pData.AbsPos == 4)
                                        ParserXPS();
                                    break;
                                case DS.typeT.START_ESCP:
                                    // ESC/P is accepted wherever its pattern appears, and the rest
                                    // of the stream is then only drained.
                                    ParserESCP();
                                    break;
                                case DS.typeT.ENTERPCLXL:
                                    // ParserPCLXL(true) is called because the pattern has already
                                    // matched the header, so it only skips to the end of that
                                    // line.
                                    if (pData.PDLType == DS.pdlT.PDL_PCLXL || pData.PDLType == DS.pdlT.PDL_TEXT || pData.PDLType == DS.pdlT.PDL_UNKNOWN)
                                    {
                                        ParserPCLXL(true);
                                    }
                                    break;
                                // The PJL value handlers that follow each read their value from
                                // the ring right after the matched keyword.
                                case DS.typeT.PJLDUPLEX:
                                    SetPJLDuplex(entry.Data);
                                    break;
                                case DS.typeT.OCE_DUPLEX:
                                    pData.Duplex = DS.duplexT.DUPLEX_YES;
                                    break;
                                case DS.typeT.PJLCOLOR:
                                    SetPJLColor(entry.Data);
                                    break;
                                case DS.typeT.PJLCOLOR1:
                                    SetPJLColor1(entry.Data);
                                    break;
                                case DS.typeT.PJLGRAY:
                                    pData.Color_PJL = DS.colorT.COLOR_BW;
                                    break;
                                // Copies only grows. The largest copies value seen in PJL,
                                // PostScript or PCL wins.
                                case DS.typeT.PJLCOPIES:
                                    SetPJLCopies(entry.Data);
                                    break;
                                case DS.typeT.PJLPAPERLENGTH:
                                    SetPJLPaperLength(entry.Data);
                                    break;
                                case DS.typeT.PJLPAPERWIDTH:
                                    SetPJLPaperWidth(entry.Data);
                                    break;
                                case DS.typeT.OCE_COPIES:
                                    SetOceCopies(entry.Data);
                                    break;
                                case DS.typeT.NUP:
                                    SetPJLNup(entry.Data);
                                    break;
                                case DS.typeT.PJL_KONICA:
                                    break;
                                case DS.typeT.PJLXEROX_WC:
                                    break;
                                case DS.typeT.PJLXEROX_PHASER:
                                    break;
                                case DS.typeT.PJL_SHARP:
                                    break;
                                case DS.typeT.PJLPAPER:
                                    SetPJLPaper(entry.Data);
                                    break;
                                // Line feed and form feed matches at this level count text pages.
                                // CalculatePages uses them for text jobs.
                                case DS.typeT.TEXTLF:
                                    pData.LineFeeds++;
                                    break;
                                case DS.typeT.TEXTFF:
                                    pData.NewPages++;
                                    break;
                            }   // switch(entry->Type)

                        } // if (idx>=0);


                    } // if (noPS == false)

                }
            }
            catch (ThreadInterruptedException)
            {
                // This is the normal end: the exception thrown by GetFifo after Stop unwinds to
                // here.
                Log.Debug("Parser Thread ended");
            }
            catch (Exception x)
            {
                // Any other exception also ends the parser thread after it is logged.
                Log.Error("Parser Thread ended. Unknown expection", x);
            }
        }

        private void SetLanguage(byte[] ptr)
        {
            // Twenty bytes holds a language name of up to 19 characters.
            byte[] data = newbyte(20);

            GetPJLParm(data, data.Length);
            // The lookup is case-insensitive, and the first entry that matches wins. An unknown
            // name gives PDL_UNSUPPORTED, which makes ParserRun pass the rest of the stream
            // through.
            var found = pData.lang.Where(p => stricmp(p.Data, data) == 0);

            if (found.Any())
            {
                pData.PDLType = found.First().Type;
            }
            else
            {
                pData.PDLType = DS.pdlT.PDL_UNSUPPORTED;
            }
        }

        private void SetPJLDuplex(byte[] ptr)
        {
            // A duplex value of YES is never overwritten. Later duplex keywords are then left
            // unread, and their value bytes go on to table matching.
            if (pData.Duplex != DS.duplexT.DUPLEX_YES)
            {
                byte[] data = newbyte(20);

                GetPJLParm(data, data.Length);

                // Exact, case-sensitive match. A value with no table entry sets DUPLEX_UNKNOWN,
                // even over an earlier NO.
                var found = pData.dupl.Where(p => strcmp(p.Data, data) == 0);

                if (found.Any())
                {
                    pData.Duplex = found.First().Type;
                }
                else
                {
                    pData.Duplex = DS.duplexT.DUPLEX_UNKNOWN;
                }
            }
        }

        private void SetPJLColor(byte[] ptr)
        {
            byte[] data = newbyte(20);

            GetPJLParm(data, data.Length);

            // Case-sensitive match, and the last PJL color setting wins. A value with no entry
            // resets the result to unknown.
            var found = pData.color.Where(p => strcmp(p.Data,data) == 0);

            if (found.Any())
            {
                pData.Color_PJL = found.First().Type;
            }
            else
            {
                pData.Color_PJL = DS.colorT.COLOR_UNKNOWN;
            }

        }

        private void SetPJLColor1(byte[] ptr)
        {
            byte[] data = newbyte(20);

            GetPJLParm(data, data.Length);

            // The literal carries no terminator, and strcmp accepts the array end as its end. Any
            // other value clears the force flag, so the last setting wins.
            if (strcmp(data, Encoding.UTF8.GetBytes("GRAYSCALE")) == 0)
            {
                pData.Color_PjlForceBW = true;
            }
            else
            {
                pData.Color_PjlForceBW = false;
            }
        }

        private void SetPJLNup(byte[] ptr)
        {
            byte[] data = newbyte(20);
            int val;

            GetPJLParm(data, data.Length);
            // A value that does not parse leaves val at 0, which never raises Nup.
            int.TryParse(Encoding.UTF8.GetString(data), out val);

            UInt32 n = (uint) val;
            // Nup only grows, so the largest N-up value in the PJL wins.
            if (n > pData.Nup)
            {
                pData.Nup = n;
            }
        }

        private void SetPJLCopies(byte[] ptr)
        {
            byte[] data = newbyte(20);
            int val;

            GetPJLParm(data, data.Length);
            int.TryParse(Encoding.UTF8.GetString(data), out val);

            UInt32 nCopies = (uint)val;
            // Same rule as the other copies handlers: the largest count seen wins.
            if (nCopies > pData.Copies)
            {
                pData.Copies = nCopies;
            }
        }

        /// <summary>
        /// Stores the PJL paper length as given. No paper or page rule here reads it.
        /// </summary>
        private void SetPJLPaperLength(byte[] ptr)
        {
            byte[] data = newbyte(20);
            int val;

            GetPJLParm(data, data.Length);
            int.TryParse(Encoding.UTF8.GetString(data), out val);

            UInt32 pval = (uint)val;
            pData.PJLPaperLength = (uint)pval;
        }

        /// <summary>
        /// Stores the PJL paper width as given, in the same way as the length.
        /// </summary>
        private void SetPJLPaperWidth(byte[] ptr)
        {
            byte[] data = newbyte(20);
            int val;

            GetPJLParm(data, data.Length);
            int.TryParse(Encoding.UTF8.GetString(data), out val);

            UInt32 pval = (uint)val;
            pData.PJLPaperWidth = (uint)pval;
        }

        private void SetOceCopies(byte[] ptr)
        {
            byte[] data = newbyte(20);
            int val;

            // This keyword's value follows with no '=', so the equal-sign check is turned off.
            GetPJLParm(data, data.Length, false);
            int.TryParse(Encoding.UTF8.GetString(data), out val);

            UInt32 nCopies = (uint)val;
            if (nCopies > pData.Copies)
            {
                pData.Copies = nCopies;
            }
        }

        private void SetPJLPaper(byte[] ptr)
        {
            // Fifty bytes allows paper names of up to 49 characters.
            byte[] data = newbyte(50);

            GetPJLParm(data, data.Length);

            // Each paper setting replaces the media type, and a name with no table entry gives
            // PAPER_DEFAULT.
            pData.MediaType = FindPaperByName(data);
        }

        //------------------    PostScript Parser   --------------------------------------------------------

        private void ParserPS()
        {
            // From here on, every byte is matched against the PostScript table. This loop leaves
            // only by exception, so the rest of the job stays in PostScript.
            pData.ParseTab = pData.PSTab;
            pData.buildParserTree(pData.PSTab);
            // The type is set here even when the parser was entered from an unknown or text state
            // by an ENTERPS match.
            pData.PDLType = DS.pdlT.PDL_PS;

            Log.Info("Parsing PostScript document");
            try
            {
                while (true)
                {
                    byte ch = GetFifo();

                    int idx = pData.findNext(ch);
                    if (idx >= 0)
                    {
                        DS.PStringT entry = pData.ParseTab[idx];
                        switch (entry.Type)
                        {
                            case DS.typeT.PSCREATOR:
                                SetPSCreator(entry.Data);
                                break;
                            case DS.typeT.PSTARGET:
                                SetPSTarget(entry.Data);
                                break;
                            case DS.typeT.PSBEGINSETUP:
                                break;
                            case DS.typeT.PSENDSETUP:
                                PSEndPageSetup(entry.Data);
                                break;
                            case DS.typeT.PSDUPLEX:
                                SetPSDuplex(entry.Data);
                                break;
                            case DS.typeT.PSNUP:
                                SetPSNup(entry.Data);
                                break;
                            case DS.typeT.PSCOPIES:
                                SetPSCopies(entry.Data);
                                break;
                            case DS.typeT.PSPAPER:
                                SetPSPaper(entry.Data);
                                break;
                            // Each new-page match counts. CalculatePages uses the count only when
                            // neither a page marker nor a trailer count was read.
                            case DS.typeT.PSNEWPAGE:
                                pData.NewPages++;
                                break;
                            case DS.typeT.PSSETPAGE:
                                SetPSPages(entry.Data);
                                break;
                            case DS.typeT.PSENDPAGE:
                                SetPSEndPage(entry.Data);
                                break;
                            // A direct color image match sets the image color value at once.
                            // CalculateColor then skips deriving it from the image flags.
                            case DS.typeT.PSIM1_color:
                                pData.Color_PSImage = DS.colorT.COLOR_RGB;
                                break;
                            // The three image helpers also consume the image data, so no pattern
                            // can match inside it.
                            case DS.typeT.PSIM1_doNimage:
                                AnalyzePSImage1(entry.Data);
                                break;
                            case DS.typeT.PSIM2_doclutimage:
                                pData.Color_PSImage2 = true;
                                break;
                            case DS.typeT.PSIM3_beginjpeg:
                                AnalyzePSImage3(entry.Data);
                                break;
                            case DS.typeT.PSSETCOLOR:
                            case DS.typeT.PSSETCOLOR_BIN:
                            case DS.typeT.PSSETCMYK:
                                PSSetColor(entry.Data, entry.Type);
                                break;
                            // The short operator forms are honored only after the pattern for
                            // their definition appeared earlier in the stream.
                            case DS.typeT.PSSETCOLOR2:
                                if (pData.PSSetColorDef == true)
                                {
                                    PSSetColor(entry.Data, entry.Type);
                                }
                                break;
                            case DS.typeT.PS_RGBCOLOR:
                                if (pData.PSRGBColorDef == true)
                                {
                                    PSSetColor(entry.Data, entry.Type);
                                }
                                break;
                            case DS.typeT.PS_RGBCOLOR_DEF:
                                pData.PSRGBColorDef = true;
                                break;
                            case DS.typeT.PSSETCMYK2:
                                if (pData.PSSetCMYKDef == true)
                                {
                                    PSSetColor(entry.Data, entry.Type);
                                }
                                break;
                            // Only a process color list of exactly "Black" has an effect, through
                            // SetPSProcessColors.
                            case DS.typeT.PS_PROCESSCOLORS:
                                SetPSProcessColors(entry.Data);
                                break;
                            case DS.typeT.PS_COLOR_SCR:
                                pData.Color_SCR = true;
                                break;
                            case DS.typeT.PS_COLORASGRAY:
                                pData.Color_ColorAsGray = true;
                                break;
                            case DS.typeT.PS_HPCOLORMODE:
                                break;
                            case DS.typeT.PS_COLORMODEL:
                                break;
                            case DS.typeT.HPGLNUMBERPEN:
                                break;
                            case DS.typeT.HPGLPENCOLOR:
                                break;
                            case DS.typeT.HPGLSETPEN:
                                break;
                            case DS.typeT.HPGLPENDOWN:
                                break;
                            case DS.typeT.HPGLPLOTSIZE:
                                break;
                            case DS.typeT.HPGLPAGE:
                                break;
                            case DS.typeT.PS_SETCOLOR_DEF:
                                pData.PSSetColorDef = true;
                                break;
                            case DS.typeT.PS_SETCMYK_DEF:
                                pData.PSSetCMYKDef = true;
                                break;
                            case DS.typeT.PSIM4_BI_DEF:
                                pData.PSIM4Def[0] = true;
                                break;
                            case DS.typeT.PSIM4_EI_DEF:
                                pData.PSIM4Def[1] = true;
                                break;
                            // The inline image form is analyzed only after both of its definition
                            // patterns have been seen.
                            case DS.typeT.PSIM4_begin:
                                if ((pData.PSIM4Def[0] == true) && (pData.PSIM4Def[1] == true))
                                {
                                    AnalyzePSImage4(entry.Data);
                                }
                                break;
                            case DS.typeT.PSIM5_pdfimage:
                                pData.Color_PSImage5 = true;
                                break;
                            // A booklet also implies duplex, and CalculatePages switches to its
                            // booklet page rule.
                            case DS.typeT.PS_XEROX_Booklet:
                                pData.BookLet = true;
                                pData.Duplex = DS.duplexT.DUPLEX_YES;
                                break;
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // Rethrown so that the end-of-input exception unwinds to ParserRun.
                throw;
            }
            catch (Exception exp)
            {
                // Logs the stream position in hex and rethrows, and ParserRun then ends the
                // thread.
                Log.Error("PSParser: Unexpected error at {0:X8}", pData.AbsPos);
                Log.Error("PSParser: Exception", exp);
                throw;
            }
        }

        private void SetPSCreator(byte[] ptr)
        {
            byte[] data = newbyte(100);
            byte ch;
            int i;
            // Leading spaces are skipped, and the creator text is the rest of the line.
            do
            {
                ch = GetFifo();
            } while (ch == ' ');
            i = 1;
            data[0] = ch;
            // Reads up to CR or LF. The terminator later replaces the line-end byte.
            while (ch != 10 && ch != 13 && i < data.Length)
            {
                ch = GetFifo();
                data[i] = (byte)ch;
                i++;
            }
            // If the 100-byte buffer fills before a line end, Creator keeps its previous value.
            if (i == data.Length) // buffer overflow
                return;
            data[i - 1] = 0;
            // Exact, case-sensitive match of the whole line. A line with no entry sets
            // CREATOR_UNKNOWN.
            var found = pData.creator.Where(p => strcmp(p.Data, data) == 0);

            if (found.Any())
            {
                pData.Creator = found.First().Type;
            }
            else
            {
                pData.Creator = DS.creatorT.CREATOR_UNKNOWN;
            }
        }


        private void SetPSTarget(byte[] ptr)
        {
            byte[] data = newbyte(100);
            int i;

            // Two fixed markers, tried in order. The first one found anywhere in the line sets the
            // target device, and no match leaves TargetDevice unchanged.
            DS.targetValueT[] vals = { new DS.targetValueT(DS.targetT.TARGET_HP, "(HP "),
                                       new DS.targetValueT(DS.targetT.TARGET_KYOCERA_COLOR, "(KM-C")};

            byte ch;
            do
            {
                ch = GetFifo();
            } while (ch == ' ');
            i = 1;
            data[0] = (byte)ch;
            while (ch != 10 && ch != 13 && i < data.Length)
            {
                ch = GetFifo();
                data[i] = (byte)ch;
                i++;
            }
            if (i == data.Length) // buffer overflow
                return;
            data[i - 1] = 0;

            for (i = 0; i < vals.Length; i++)
            {
                var val = vals[i];
                // This is a substring test on the ASCII text. The trailing zero bytes of data stay
                // in the string but cannot stop a match.
                if (Encoding.ASCII.GetString(data).Contains(Encoding.ASCII.GetString(val.Data)))
                {
                    pData.TargetDevice = val.Type;
                    break;
                }
            }

        }

        private void SetPSProcessColors(byte[] ptr)
        {
            byte[] data = newbyte(100);
            byte ch;
            int i;
            do
            {
                ch = GetFifo();
            } while (ch == ' ');
            i = 1;
            data[0] = ch;
            while (ch != 10 && ch != 13 && i < data.Length)
            {
                ch = GetFifo();
                data[i] = ch;
                i++;
            }
            if (i == data.Length) // buffer overflow
                return;
            data[i - 1] = 0;
            // Only a line that is exactly "Black" counts. A longer process color list has no
            // effect.
            if (strcmp(data, Encoding.UTF8.GetBytes("Black")) == 0)
            {
                pData.Color_ColorAsGray = true;
            }
        }

        private void SetPSDuplex(byte[] ptr)
        {
            byte[] data = newbyte(20);


            // Reached from patterns whose text starts with '*'. Each token is matched exactly and
            // case-sensitively, in table order.
            DS.duplexValueT[] vals1 = { new DS.duplexValueT(DS.duplexT.DUPLEX_NO, "none"),
                                               			       new DS.duplexValueT(DS.duplexT.DUPLEX_YES, "true"),
                                      				       new DS.duplexValueT(DS.duplexT.DUPLEX_YES, "DuplexNoTumble"),
                                      				       new DS.duplexValueT(DS.duplexT.DUPLEX_UNKNOWN, "")};

            DS.duplexValueT[] vals2 = { new DS.duplexValueT(DS.duplexT.DUPLEX_NO, "false"),
                                      				       new DS.duplexValueT(DS.duplexT.DUPLEX_YES, "true"),
                                     				       new DS.duplexValueT(DS.duplexT.DUPLEX_UNKNOWN, "")};

            // For the creator type tested here, and once Duplex is YES, the value is not read at
            // all.
            if (pData.Creator != DS.creatorT.CREATOR_SAP_SCRIPT)
            {
                if (pData.Duplex != DS.duplexT.DUPLEX_YES)
                {
                    byte ch;
                    int i;
                    do
                    {
                        ch = GetFifo();
                    } while (ch == ' ');
                    i = 1;
                    data[0] = ch;
                    // The token ends at a space, CR, LF or '>', so "true>>" yields "true".
                    while (ch != ' ' && ch != 13 && ch != 10 && ch != '>' && i < data.Length)
                    {
                        ch = GetFifo();
                        data[i] = ch;
                        i++;
                    }
                    // Find token in list
                    if (i == data.Length) // buffer overflow
                        return;
                    data[i - 1] = 0;
                    // Which table applies depends on the matched pattern: text starting with '*'
                    // uses the first table and all others the second. A token missing from the
                    // table leaves Duplex as it was.
                    if (ptr[0] == '*')
                    {
                        for (i = 0; i < vals1.Length; i++)
                        {
                            var val = vals1[i];
                            if (strcmp(val.Data, data) == 0)
                            {
                                pData.Duplex = val.Type;
                                break;
                            }
                        }
                    }
                    else
                    {
                        for (i = 0; i < vals2.Length; i++)
                        {
                            var val = vals2[i];
                            if (strcmp(val.Data, data) == 0)
                            {
                                pData.Duplex = val.Type;
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void SetPSNup(byte[] ptr)
        {
            uint x, y;
            FindTwoInts(out x, out y);
            // The N-up value is the product of the two numbers before the operator. Example: " 2 3
            // " before it gives 6. Unlike the PJL handler, this replaces Nup rather than keeping
            // the larger value.
            pData.Nup = y * x;
        }


        private void SetPSCopies(byte[] ptr)
        {
            byte[] data = newbyte(20);
            UInt32 n, k;
            int n1;
            uint b;

            // For the creator type tested here, the value is looked for backwards in the history:
            // a '[' followed by '{' and digits. If that form is not found, the forward read below
            // runs.
            if (pData.Creator == DS.creatorT.CREATOR_WIN98)
            {
                n = pData.PSfifoP;
                b = 0;
                k = (n + 1) % 1000;
                // Walks back to the nearest '[', stopping after one full pass over the history.
                while (pData.PSFiFo[n] != '[' && n != k)
                {
                    if (n != 0)
                        n--;
                    else
                        n = 999;
                }
                if (n != k)
                {
                    if (n == 999)
                        n = 0;
                    else
                        n++;
                    // Reads forwards from just after "[{" and takes every digit. Example: "[{2"
                    // gives 2, and the method then returns without reading anything from the ring.
                    if (pData.PSFiFo[n] == '{')
                    {
                        if (n == 999)
                            n = 0;
                        else
                            n++;
                        b = 0;
                        while (pData.PSFiFo[n] >= 48 && pData.PSFiFo[n] <= 57)
                        {
                            data[b] = pData.PSFiFo[n];
                            if (n == 999)
                                n = 0;
                            else
                                n++;
                            b++;
                        }
                        int.TryParse(Encoding.UTF8.GetString(trim(data)), out n1);
                        n = (uint) n1;
                        if (pData.Copies < n)
                            pData.Copies = n;
                        return;
                    }
                }
            }

            // Forward read: skips spaces and one leading '(', then reads digits. Example: "(3)"
            // gives 3.
            byte ch;
            do
            {
                ch = GetFifo();
            } while (ch == ' ');
            if (ch == '(') // Check first character and skip if it is a '('
            {
                ch = GetFifo();
            }
            b = 1;
            data[0] = (byte)ch;

            // The first non-digit is stored and then replaced by the terminator. A value with no
            // digits parses to 0.
            while (ch >= '0' && ch <= '9' && b < data.Length)
            {
                ch = GetFifo();
                data[b] = (byte)ch;
                b++;
            }
            if (b == data.Length) // buffer overflow
                return;
            data[b - 1] = 0;
            int.TryParse(Encoding.UTF8.GetString(trim(data)), out n1);
            n = (uint)n1;

            // The value is taken as is for the creator type tested here, or when the matched
            // pattern equals the literal tested.
            if (pData.Creator == DS.creatorT.CREATOR_SHARP || strcmp(ptr, Encoding.UTF8.GetBytes("%%KcCopies:")) == 0)
            {
                if (pData.Copies < n)
                    pData.Copies = n;
            }
            else
            {
                if (pData.Creator == DS.creatorT.CREATOR_WIN2K || pData.Creator == DS.creatorT.CREATOR_KYOCERA)
                {
                    // For these two creator types, only patterns that start with " N" count.
                    if (ptr[0] != ' ' || ptr[1] != 'N')
                        return;
                }
                else
                {
                    if (pData.Creator != DS.creatorT.CREATOR_SW2000 &&
                        pData.Creator != DS.creatorT.CREATOR_OPENOFFICE &&
                        pData.Creator != DS.creatorT.CREATOR_GSPS_W2K)
                    {
                        // For creators other than the three listed, a pattern starting with "/N"
                        // adds one to the value. Example: "/N 2" raises Copies to 3. A value of 4
                        // followed by "-1" is skipped.
                        if (ptr[0] == '/' && ptr[1] == 'N')
                        {
                            if (n == 4)
                            {
                                if (GetFifo() == '-')
                                {
                                    if (GetFifo() == '1')
                                    {
                                        return;
                                    }
                                }
                            }
                            n++;
                        }
                    }
                }

                // As elsewhere, Copies only grows.
                if (pData.Copies < n)
                    pData.Copies = n;
            }
        }

        private void SetPSPaper(byte[] ptr)
        {
            byte[] data = newbyte(50);
            byte[] dat1 = newbyte(10);
            byte[] dat2 = newbyte(10);
            byte ch;
            int i;
            int h1, h2;
            do
            {
                ch = GetFifo();
            } while (ch == ' ');
            // A value in brackets is read up to and including ']'. Any other value is read as one
            // token ending at a space or line end.
            if (ch == '[')
            {
                i = 1;
                data[0] = ch;
                while (ch != ']' && i < data.Length)
                {
                    ch = GetFifo();
                    data[i] = ch;
                    i++;
                }
            }
            else
            {
                i = 1;
                data[0] = ch;
                while (ch != 10 && ch != 13 && ch != ' ' && i < data.Length)
                {
                    ch = GetFifo();
                    data[i] = ch;
                    i++;
                }
            }
            // The terminator is written before the overflow check, replacing the last byte read.
            data[i - 1] = 0;
            if (i == data.Length) //  buffer overflow
                return;
            // A pattern starting with '*' gives a paper name. Other patterns accept only the
            // bracketed size form, and anything else leaves the media type unchanged.
            if (ptr[0] == '*')
            {
                pData.MediaType = FindPaperByName(data);
            }
            else
            {
                if (data[0] == '[')
                {
                    i = 0;
                    // Skips '[' and any spaces up to the first digit of the width.
                    while ((data[i] < 48 || data[i] > 57) && i < data.Length) //find x value
                    {
                        i++;
                    }
                    int F = 0;
                    // Keeps digits and '.', at most 9 characters, so dat1 always has room for its
                    // terminator.
                    while ((data[i] >= 48 && data[i] <= 57 || data[i] == '.') && i < data.Length && F < dat1.Length - 1)
                    {
                        dat1[F] = data[i];
                        i++;
                        F++;
                    }
                    dat1[F] = 0;
                    // Skips the separator and moves on to the height.
                    while ((data[i] < 48 || data[i] > 57) && i < data.Length) //find y value
                    {
                        i++;
                    }
                    F = 0;
                    while ((data[i] >= 48 && data[i] <= 57 || data[i] == '.') && i < data.Length && F < dat2.Length - 1)
                    {
                        dat2[F] = data[i];
                        i++;
                        F++;
                    }
                    dat2[F] = 0;
                    int.TryParse(Encoding.UTF8.GetString(trim(dat1)), out h1);
                    int.TryParse(Encoding.UTF8.GetString(trim(dat2)), out h2);

                    // An entry matches when both sizes are within 2 units. Example: "[595 842]"
                    // matches an entry whose Xsize is 593–597 and whose Ysize is 840–844. The
                    // first entry that matches wins.
                    var found = pData.paper.Where(p => Math.Abs(p.Xsize - h1) < 3 && Math.Abs((p.Ysize - h2)) < 3);
                    if (found.Any())
                    {
                        pData.MediaType = found.First().Type; 
                    }
                    else
                    {
                        pData.MediaType = DS.paperT.PAPER_DEFAULT;
                    }
                }
            }
        }

        private void SetPSPages(byte[] ptr)
        {
            byte[] data = newbyte(20);
            byte ch;
            uint i;
            int n1;
            // A page marker less than 50 bytes after the end of setup marks the last page as
            // possibly empty, and CalculatePages drops it.
            if (pData.AbsPos - pData.AbsPosOfEndSetup < 50)
            {
                pData.LastPageEmpty = true;
            }
            else
            {
                pData.LastPageEmpty = false;
            }
            do
            {
                ch = GetFifo();
            } while (ch == ' ');
            i = 1;
            data[0] = ch;
            // Reads digits only. If the first byte is not a digit, the value is empty, parses to
            // 0, and is ignored.
            while ((ch != 13) && (ch != 10) && (ch != ' ') && ch >= 48 && ch <= 57 && i < data.Length)
            {
                ch = GetFifo();
                data[i] = ch;
                i++;
            }
            if (i == data.Length) // buffer overflow
                return;
            data[i - 1] = 0;
            int.TryParse(Encoding.UTF8.GetString(trim(data)), out n1);
            i = (uint)n1;
            // The last page marker with a value above 0 wins.
            if (i > 0)
            {
                pData.SetPage = i;
            }
        }

        private void SetPSEndPage(byte[] ptr)
        {
            byte[] data = newbyte(20);
            byte ch;
            int n1;
            uint i;

            do
            {
                ch = GetFifo();
            } while (ch == ' ');
            i = 1;
            data[0] = ch;
            // Reads digits in the same way as SetPSPages, but a trailer count is read from the
            // trailer pattern.
            while ((ch != 13) && (ch != 10) && (ch != ' ') && ch >= 48 && ch <= 57 && i < data.Length)
            {
                ch = GetFifo();
                data[i] = (byte)ch;
                i++;
            }
            if (i == data.Length) // buffer overflow
                return;
            // i stays 1 only when the first byte after the spaces was not a digit, so no value was
            // read and EndPage keeps its previous value.
            if (i == 1) // buggy HP file
                return;
            data[i - 1] = 0;
            int.TryParse(Encoding.UTF8.GetString(trim(data)), out n1);
            i = (uint)n1;
            // The last trailer count above 0 wins, and CalculatePages prefers it at the end of the
            // job.
            if (i > 0)
            {
                pData.EndPage = i;
            }
        }


        private void AnalyzePSImage1(byte[] ptr)
        {
            // Inline image data ends at either of these two markers.
            DS.PStringT[] M = { new DS.PStringT(DS.typeT.ONE, "endimage"),
                                new DS.PStringT(DS.typeT.TWO, " Z")  };

            byte ch = GetFifo();
            // The image flag is set, and the data consumed, only when a line end follows the image
            // operator. Without one the operator is not treated as inline data.
            if (ch != 13 && ch != 10)
                return;

            pData.Color_PSImage1 = true;
            M[0].Match = 0;
            M[1].Match = 0;

            while (true)
            {
                ch = GetFifo();
                // A byte that does not match resets the count to 0, and that same byte is not
                // tried again as the first byte of the marker.
                if (M[0].Data[M[0].Match] == ch)
                {
                    M[0].Match++;
                    if (M[0].Match >= M[0].Data.Length)
                    {
                        return;
                    }
                }
                else
                {
                    M[0].Match = 0;
                }

                if (M[1].Data[M[1].Match] == ch)
                {
                    M[1].Match++;
                    if (M[1].Match >= M[1].Data.Length)
                    {
                        // The second marker counts only when a CR or LF follows it. Otherwise the
                        // search starts again.
                        ch = GetFifo();
                        if (ch == 13 || ch == 10)
                        {
                            return;
                        }
                        M[1].Match = 0;
                    }
                }
                else
                {
                    M[1].Match = 0;
                }
            }
        }

        private void AnalyzePSImage3(byte[] ptr)
        {
            DS.PStringT[] M = { new DS.PStringT(DS.typeT.ONE, "endjpeg") };

            byte ch;
            M[0].Match = 0;
            // The flag is set as soon as the JPEG start pattern is seen. The loop then only
            // consumes bytes up to the end marker.
            pData.Color_PSImage3 = true;
            while (true)
            {
                ch = GetFifo();
                if (M[0].Data[M[0].Match] == ch)
                {
                    M[0].Match++;
                    if (M[0].Match == M[0].Data.Length)
                    {
                        return;
                    }
                }
                else
                {
                    M[0].Match = 0;
                }
            }

        }

        private void AnalyzePSImage4(byte[] ptr)
        {
            // The inline image ends at a line feed followed by "EI", and a CR or LF must come
            // after that.
            DS.PStringT[] M = { new  DS.PStringT(DS.typeT.ONE, "\nEI") };

            pData.Color_PSImage4 = true;
            M[0].Match = 0;
            while (true)
            {
                byte ch = GetFifo();
                if (M[0].Data[M[0].Match] == ch)
                {
                    M[0].Match++;
                    if (M[0].Match == M[0].Data.Length)
                    {
                        ch = GetFifo();
                        if (ch == 13 || ch == 10)
                        {
                            return;
                        }
                        M[0].Match = 0;
                    }
                }
                else
                {
                    M[0].Match = 0;
                }
            }
        }


        private void PSEndPageSetup(byte[] ptr)
        {
            // Records where setup ended, so SetPSPages can measure how far a page marker lies from
            // it.
            pData.AbsPosOfEndSetup = pData.AbsPos;
        }


        /// <summary>
        /// Copies one token backwards from offset in the history, newest byte first, so the token
        /// comes out reversed. offset is left at the delimiter, so the next call continues with the
        /// token before it. Returns early when the scan reaches end.
        /// </summary>
        private void PSFindToken(byte[] Data, int Size, ref UInt32 offset, UInt32 end)
        {
            int n = 0;

            // Data starts out empty, so a scan that stops at once leaves a zero-length token.
            if (Size > 0)
                Data[0] = 0;

            // Only spaces are skipped between tokens. A CR or LF there ends the token at once with
            // nothing copied.
            while (pData.PSFiFo[offset] == 32)
            {
                if (offset != 0)
                    offset -= 1;
                else
                    offset = 999;
                if (offset == end)
                    return;
            }
            while (!(pData.PSFiFo[offset] == 32 || pData.PSFiFo[offset] == 10 || pData.PSFiFo[offset] == 13))
            {
                Data[n++] = pData.PSFiFo[offset];
                Data[n] = 0;
                // Stops one byte short of Size, so there is always room for the terminator just
                // written.
                if (n + 1 == Size)
                    return;
                if (offset != 0)
                    offset -= 1;
                else
                    offset = 999;
                if (offset == end)
                    return;
            }
        }


        /// <summary>
        /// Checks that the operator ending at the newest history byte is one of the names allowed
        /// for the matched kind. It then reads up to four numeric operands before it and marks the
        /// job as color when those operands are not all equal.
        /// </summary>
        private void PSSetColor(byte[] ptr, DS.typeT colType)
        {
            byte[] buffer = newbyte(30);
            byte[] reverse = newbyte(30);
            byte[] b0 = newbyte(30);
            byte[] b1 = newbyte(30);
            byte[] b2 = newbyte(30);
            byte[] b3 = newbyte(30);
            // b0 gets the operand nearest the operator, b1 the one before it, and so on, each with
            // its digits reversed. The operands are only compared with each other, so the reversal
            // does not matter.
            var list = new byte[][]{ b0, b1, b2, b3 };

            // If color is determined already, there is no need to search again
            if ((pData.Color_scol == DS.colorT.COLOR_UNKNOWN) || (pData.Color_scol == DS.colorT.COLOR_BW))
            {
                UInt32 n = pData.PSfifoP;
                // As in FindTwoInts, k is the oldest slot, so the scans stop after one full pass.
                UInt32 k = (n + 1) % 1000;
                UInt32 offset = n;

                PSFindToken(buffer, buffer.Length, ref offset, k);
                // The operator was read backwards, so it is reversed back before the name
                // comparisons.
                reverse = trim(buffer).Reverse().ToArray<byte>();

                // Each matched kind accepts only its own set of operator names. The definition
                // pattern and any other kind return without a decision.
                switch (colType)
                {
                    case DS.typeT.PSSETCOLOR:
                    case DS.typeT.PSSETCOLOR_BIN:
                    case DS.typeT.PS_RGBCOLOR:
                        if (strcmp(reverse, Encoding.UTF8.GetBytes("scol")) != 0 &&
                            strcmp(reverse, Encoding.UTF8.GetBytes("setrgbcolor")) != 0 &&
                            strcmp(reverse, Encoding.UTF8.GetBytes("rgb")) != 0)
                        {
                            return;
                        }
                        break;
                    case DS.typeT.PSSETCOLOR2:
                        if (strcmp(reverse, Encoding.UTF8.GetBytes("scl")) != 0 &&
                            strcmp(reverse, Encoding.UTF8.GetBytes("sc")) != 0 &&
                            strcmp(reverse, Encoding.UTF8.GetBytes("cC")) != 0 &&
                            strcmp(reverse, Encoding.UTF8.GetBytes("P1")) != 0 &&
                            strcmp(reverse, Encoding.UTF8.GetBytes("SC")) != 0)
                        {
                            return;
                        }
                        break;
                    case DS.typeT.PSSETCMYK:
                        if (strcmp(reverse, Encoding.UTF8.GetBytes("setcmykcolor")) != 0)
                        {
                            return;
                        }
                        break;
                    case DS.typeT.PSSETCMYK2:
                        if (strcmp(reverse, Encoding.UTF8.GetBytes("K")) !=0  &&
                            strcmp(reverse, Encoding.UTF8.GetBytes("C")) != 0)
                        {
                            return ;
                        }
                        break;
                    case DS.typeT.PS_RGBCOLOR_DEF:
                        return;
                    default:
                        return;
                }

                int n2;
                UInt32 count;
                // For the binary form, four 32-bit values are read from fixed positions of the
                // backwards-read buffer, lowest byte first. They are written as decimal text into
                // b0–b3 so that the same equality tests apply.
                if (colType == DS.typeT.PSSETCOLOR_BIN)
                {
                    n2 = 0;
                    n2 = buffer[5] + (buffer[6] << 8) + (buffer[7] << 16) + (buffer[8] << 24);
                    // The "\0" gives strcpy the terminator it needs to stop.
                    strcpy(b0, Encoding.UTF8.GetBytes(Convert.ToString(n2,10) + "\0"));
                    n2 = buffer[10] + (buffer[11] << 8) + (buffer[12] << 16) + (buffer[13] << 24);
                    strcpy(b1, Encoding.UTF8.GetBytes(Convert.ToString(n2, 10) + "\0"));
                    n2 = buffer[15] + (buffer[16] << 8) + (buffer[17] << 16) + (buffer[18] << 24);
                    strcpy(b2, Encoding.UTF8.GetBytes(Convert.ToString(n2, 10) + "\0"));
                    n2 = buffer[20] + (buffer[21] << 8) + (buffer[22] << 16) + (buffer[23] << 24);
                    strcpy(b3, Encoding.UTF8.GetBytes(Convert.ToString(n2, 10) + "\0"));
                    count = 4;
                }
                else
                {
                    count = 0;
                    bool nonNumber = false;
                    for (; count < 4; count++)
                    {
                        // Each call continues backwards from the offset the previous call left.
                        PSFindToken(list[count], buffer.Length, ref offset, k);
                        // An empty token, for example where a line end separates operands, ends
                        // the list with count as it stands.
                        n2 = strlen(list[count]);
                        if (n2 == 0)
                            break;
                        for (UInt32 m = 0; m < n2; m++)
                        {
                            // Digits and '.' count as numeric. A sign makes the token non-numeric.
                            if (((list[count][m] < '0') || (list[count][m] > '9')) && (list[count][m] != '.'))
                            {
                                nonNumber = true;
                                break;
                            }
                        }
                        if (nonNumber)
                        {
                            // A non-numeric token after two or more operands ends the list. After
                            // fewer, the method returns before the color value is touched.
                            if (count > 1)
                                break;
                            return;
                        }
                    }
                }
                // Any operator that qualifies moves the result from unknown to black-and-white,
                // even when fewer than three operands follow.
                if (pData.Color_scol == DS.colorT.COLOR_UNKNOWN)
                {
                    pData.Color_scol = DS.colorT.COLOR_BW;
                }
                if (count < 3)
                    return;

                // Three operands are read as RGB and are gray when all three are equal. Example:
                // "1 0 0 setrgbcolor" after a non-numeric token gives b0 "0", b1 "0" and b2 "1",
                // so the result is color.
                if (count < 4)
                {
                    /* rgb color spec */
                    if (strcmp(b0, b1) != 0 || strcmp(b0, b2) != 0)
                    {
                        pData.Color_scol = DS.colorT.COLOR_RGB;
                    }
                }
                else
                {
                    // Four operands are read as CMYK. b0, the last operand, is left out, so "0 0 0
                    // 1 setcmykcolor" stays black-and-white while "1 0 0 0 setcmykcolor" gives
                    // color.
                    pData.Color_scol_4digit = true;
                    /* cmyk color spec */
                    if (strcmp(b1, b2) != 0 || strcmp(b1, b3) != 0)
                    {
                        pData.Color_scol = DS.colorT.COLOR_RGB;
                    }
                }
            }
        }
        //-----------------------       PDF Parser      ----------------------------------------------------

        private void ParserPDF()
        {
            // PDF content is not inspected. The loop only drains the ring so that the writer never
            // blocks, and the page count later comes from the copies.
            pData.PDLType = DS.pdlT.PDL_PDF;
            Log.Info("Parsing PDF document");

            try
            {
                while (true)
                {
                    GetFifo();
                }
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception exp)
            {
                Log.Error("PDFParser: Unexpected error at {0:X8}", pData.AbsPos);
                Log.Error("PDFParser: Exception", exp);
                throw;
            }
        }

        //------------------------------------    XPS-Parser  --------------------------------------------

        private void ParserXPS()
        {
            // XPS content is not inspected either. Draining keeps the writer moving until Stop
            // ends the parse.
            pData.PDLType = DS.pdlT.PDL_XPS;
            Log.Info("Parsing XPS document");

            try
            {
                while (true)
                {
                    GetFifo();
                }
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception exp)
            {
                Log.Error("XPSParser: Unexpected error at {0:X8}", pData.AbsPos);
                Log.Error("XPSParser: Exception", exp);
                throw;
            }
        }

        //--------------------------------------------------------------------------------------------------

        private void ParserESCP()
        {
            // ESC/P is also only drained, and Stop maps this type to UNKNOWN.
            pData.PDLType = DS.pdlT.PDL_ESCP;
            Log.Info("Parsing ESC/P document");

            try
            {
                while (true)
                {
                    GetFifo();
                }
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception exp)
            {
                Log.Error("PDFParser: Unexpected error at {0:X8}", pData.AbsPos);
                Log.Error("PDFParser: Exception", exp);
                throw;
            }
        }
        //------------------------------  PCL XL ---------------------------------------

        private void ParserPCLXL(bool initString)
        {
            // Start is set by the 0x48 operator. After that, a 0x49 operator returns control to
            // ParserRun.
            bool Start = false;
            // The header line that must begin the stream when the parser was entered through the
            // PJL language setting.
            byte[] Str = Encoding.UTF8.GetBytes(") HP-PCL XL;");
            byte[] S = newbyte(200);
            bool pdfImage = false;

            // InitTab is put back so that ParserRun can match with its own table if this method
            // returns.
            pData.ParseTab = pData.InitTab;
            pData.buildParserTree(pData.InitTab);
            pData.PDLType = DS.pdlT.PDL_PCLXL;
            // Per-page copies start at 1, and only attribute 49 changes them.
            pData.pcl6PageCopies = 1;
            Log.Info("Parsing PCLXL document");

            byte ch;
            UInt32 n;

            // When entered through the PJL language setting, the parser skips to the first byte
            // equal to the header's first byte, reads that line up to LF, and returns unless it
            // starts with the expected header.
            if (initString == false)
            {
                do
                {
                    ch = GetFifo();
                } while (ch != Str[0]);
                n = 1;
                S[0] = ch;
                while (ch != 10 && n < S.Length)
                {
                    ch = GetFifo();
                    S[n] = ch;
                    n++;
                }
                // A header line of 200 bytes or more with no LF is rejected.
                if (n == S.Length)
                    return;
                if (memcmp(S, Str, Str.Length) != 0)
                    return;
            }
            else
            {
                // When entered by its own pattern, the header has already matched, so only the
                // rest of the line is skipped.
                do
                {
                    ch = GetFifo();
                } while (ch != 10);
            }
            try
            {
                while (true)
                {
                    ch = GetFifo();
                    // Bytes 192–239 tag data values, and GetDataAttr reads each one together with
                    // the attribute id that follows.
                    if (ch >= 192 && ch < 240)   // binary data
                    {
                        int Attr;

                        if (GetDataAttr(ch, S, out Attr) == -1)
                        {
                            // An unknown data tag ends interpretation. With NewPages at 0,
                            // CalculatePages gets 0 from both PCL XL rules and returns 1.
                            pData.Copies = 1;
                            pData.NewPages = 0;
                            while (true) // we have to stay in this position until PCLXL-File ends or error occurs
                                ch = GetFifo();
                        }
                    }
                    else if (ch >= 65 && ch < 186)
                    {
                        // Bytes 65–185 are operators. Only a few of them matter for counting, and
                        // any other operator sets pdfImage, meaning the current page drew
                        // something.
                        switch (ch)
                        {
                            case 65:   // 0x41 nop
                                break;
                            case 66:// 0x42 EndPage
                                break;
                            // Clears the drawing flag at each new page.
                            case 67: // 0x43 BeginPage
                                pdfImage = false;
                                break;
                            // NewPages grows only here, and only by pcl6PageCopies when an
                            // operator outside the no-op set appeared since the last 0x43.
                            // Example: 0x43, a drawing operator, 0x42, 0x44 with per-page copies 1
                            // adds one page.
                            case 68:// 0x44 EndDocument
                                if (pdfImage)
                                    pData.NewPages += pData.pcl6PageCopies;
                                break;
                            // Skips the embedded data whose size attribute 146 announced, then
                            // clears that size so it is skipped only once.
                            case 70: // 0x46 EndSession
                                GetAndSkipFifoCnt(pData.pcl6VUDataSize);
                                pData.pcl6VUDataSize = 0;
                                break;
                            case 72: // 0x48 BeginSession endDocument
                                Start = true;
                                break;
                            case 73:// 0x49 PCL5 Data
                                if (Start)
                                {
                                    return;
                                }
                                break;
                            case 85: // 0x55 PCL XL Error
                            case 106: //0x6A PCL XL Font Header Format
                            case 117:// 0x75 BeginScan
                            case 119:// 0x77 ScanLAST
                            case 123:// 0x7B Implicit VU-Attribute
                            case 127:// 0x7F SetPageVMReclaimSpace
                                break;
                            case 71: // 0x47 EndChar
                            case 118:// 0x76 ScanLineRel
                            default:
                                pdfImage = true;
                                break;
                        }

                    }
                    else if (ch == 250) // varuint
                    {
                        // A 32-bit little-endian length follows, and that many bytes of embedded
                        // data are skipped.
                        n = GetFifo32();
                        GetAndSkipFifoCnt(n);
                    }
                    else if (ch == 251) // varuint
                    {
                        // A one-byte length follows, so up to 255 bytes are skipped.
                        ch = GetFifo();
                        GetAndSkipFifoCnt(ch);
                    }
                    else
                    {
                        // Bytes outside the ranges above are logged and ignored.
                        Log.Debug("-------Error----------: {0}", ch);
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception exp)
            {
                Log.Error("PCL6Parser: Unexpected error at {0:X8}", pData.AbsPos);
                Log.Error("PCL6Parser: Exception", exp);
                throw;
            }
        }


        /// <summary>
        /// Reads one data value whose type tag ch was already consumed, then reads the attribute id
        /// after it and applies the few attributes that matter. Returns -1 for an unknown type or
        /// array length tag, and 0 otherwise. Data is reassigned locally, so the caller's buffer is
        /// never filled.
        /// </summary>
        private int GetDataAttr(byte ch, byte[] Data, out int Attr)
        {

            // n holds scalar values. Array and XY values go into Data, with Count entries of Bits
            // bits each.
            UInt32 n = 0;
            byte Bits = 0;
            UInt32 Count = 0;
            byte oP;
            UInt16 usP;
            UInt32 ulP;

            Attr = 0;
            switch (ch)
            {
                // Scalars are read as 1, 2 or 4 bytes, little-endian.
                case 192: // 0xC0 Ubyte
                    n = GetFifo();
                    break;
                case 193:
                case 195:
                    n = GetFifo16();
                    break;
                case 194:
                case 196:
                case 197:
                    n = GetFifo32();
                    break;
                // An array gives its element type by its own tag, then a length tag and a length,
                // then the elements. The length tag picks how many bytes the length takes.
                case 200: // 0xC8 UbyteArray
                    Bits = 8;
                    oP = GetFifo();
                    switch (oP)
                    {
                        case 192: // 0xC0 Ubyte
                            ch = GetFifo();
                            Count = ch;
                            // GetFifoCnt keeps at most the first 11 bytes in a 12-byte array,
                            // however many it reads. That is enough for the 3-entry palette checks
                            // below.
                            Data = GetFifoCnt(ch);
                            break;
                        case 193:
                        case 195:
                            usP = GetFifo16();
                            Count = usP;
                            Data = GetFifoCnt(usP);
                            break;
                        case 194:
                        case 196:
                        case 197:
                            ulP = GetFifo32();
                            Count = ulP;
                            Data = GetFifoCnt(ulP);
                            break;
                        default:
                            return -1;
                    }
                    break;
                case 201: // 0xC9 UShortArray
                case 203: // 0xCB SShortArray
                    Bits = 16;
                    oP = GetFifo();
                    switch (oP)
                    {
                        case 192: // 0xC0 Ubyte
                            ch = GetFifo();
                            Count = ch;
                            // Each 16-bit element is two bytes, so Count * 2 bytes are consumed.
                            Data = GetFifoCnt(ch * 2u);
                            break;
                        case 193:
                        case 195:
                            usP = GetFifo16();
                            Count = usP;
                            Data = GetFifoCnt(usP * 2u);
                            break;
                        case 194:
                        case 196:
                        case 197:
                            ulP = GetFifo32();
                            Count = ulP;
                            Data = GetFifoCnt(ulP * 2);
                            break;
                        default:
                            return -1;
                    }
                    break;
                case 202: // 0xCA UlongArray
                case 204: // 0xCC SlongArray
                case 205: // 0xCD RealArray
                    Bits = 32;
                    oP = GetFifo();
                    switch (oP)
                    {
                        case 192: // 0xC0 Ubyte
                            ch = GetFifo();
                            Count = ch;
                            // Each 32-bit element is four bytes. For a three-entry palette that is
                            // 12 bytes, and the twelfth byte is kept at index 11.
                            Data = GetFifoCnt(ch * 4u);
                            break;
                        case 193:
                        case 195:
                            usP = GetFifo16();
                            Count = usP;
                            Data = GetFifoCnt(usP * 4u);
                            break;
                        case 194:
                        case 196:
                        case 197:
                            ulP = GetFifo32();
                            Count = ulP;
                            Data = GetFifoCnt(ulP * 4);
                            break;
                        default:
                            return -1;
                    }
                    break;
                case 208: // 0xD0   UbyteXY
                    Data = GetFifoCnt(2);
                    break;
                case 209: // 0xD1   UshortXY
                case 211: // 0xD3   ShortXY
                case 224: // 0xE0   Ubyte
                    Data = GetFifoCnt(4);
                    break;
                case 210: // 0xD2   UlongXY
                case 212: // 0xD4   LongXY
                case 213: // 0xD5   RealXY
                case 225: // 0xE1   UShort
                case 227: // 0xE3   SShort
                    Data = GetFifoCnt(8);
                    break;
                case 226: // 0xE2   ULong
                case 228: // 0xE4   SLong
                case 229: // 0xE5   Real
                    Data = GetFifoCnt(16);
                    break;
                default:
                    return -1;
            }
            // Bytes below 33 between the value and the attribute tag are skipped.
            ch = GetFifo();
            while (ch < 33)
                ch = GetFifo();
            // Tag 248 is followed by a one-byte attribute id and tag 249 by a two-byte id.
            // Anything else leaves the id at 0, which no case below acts on.
            if (ch == 248)
            {
                ch = GetFifo();
                Attr = ch;
            }
            else if (ch == 249)
            {
                usP = GetFifo16();
                Attr = usP;
            }
            else
                Attr = 0;
            switch (Attr) // PCLXL-ATTRIBUTE
            {
                // Stores only the color space. A value of 1 counts as black-and-white and anything
                // else as color, and attribute 98 reads it later.
                case 3: // color space
                    if (n == 1)
                        pData.pcl6ColorSpace = DS.colorT.COLOR_BW;
                    else
                        pData.pcl6ColorSpace = DS.colorT.COLOR_RGB;
                    break;
                case 4: // DestSize
                case 5:
                case 6:
                case 2:
                default:
                    break;
                case 11:  // white Palette
                case 14:
                    // Only three-entry palettes are checked. Example: with 8-bit entries, {255,
                    // 255, 255} stays gray and {255, 0, 0} marks the job as color.
                    if (Count != 3) break;
                    uint r, g2, b;
                    if (Bits == 8)
                    {
                        r = Data[0]; g2 = Data[1]; b = Data[2];
                    }
                    else if (Bits == 16)
                    {
                        r = (UInt32)(Data[0] + (Data[1] << 8));
                        g2 = (UInt32)(Data[2] + (Data[3] << 8));
                        b = (UInt32)(Data[4] + (Data[5] << 8));
                    }
                    else
                    {
                        r = (UInt32)(Data[0] + (Data[1] << 8) + (Data[2] << 16) + (Data[3] << 24));
                        g2 = (UInt32)(Data[4] + (Data[5] << 8) + (Data[6] << 16) + (Data[7] << 24));
                        b = (UInt32)(Data[8] + (Data[9] << 8) + (Data[10] << 16) + (Data[11] << 24));
                    }
                    if (r != g2 || r != b)
                    {
                        Log.Debug(" PCLXL Color: ({0}, {1}, {2})", r, g2, b);
                        pData.Color_pcl6 = DS.colorT.COLOR_RGB;
                    }
                    break;
                case 53:
                    pData.Duplex = DS.duplexT.DUPLEX_YES;   // All parser Duplex cells in PCLXL are without evaluation
                    Log.Debug(" PCLXL Duplex = true");
                    break;
                case 54:
                    pData.Duplex = DS.duplexT.DUPLEX_YES;   // All parser Duplex cells in PCLXL are without evaluation
                    Log.Debug(" PCLXL Duplex = true");
                    break;
                // The name lookup on Data runs first, then the numeric id. Both run only while the
                // media type is still the default.
                case 37: // 0x25 page Size
                    if (pData.MediaType == DS.paperT.PAPER_DEFAULT)
                    {
                        pData.MediaType = FindPaperByName(Data);
                    }
                    if (pData.MediaType == DS.paperT.PAPER_DEFAULT)
                    {
                        pData.MediaType = FindPaperByPCLXLID(n);
                    }
                    break;
                // The scalar becomes the per-page copies value, which CalculatePages and Stop
                // prefer when it is above 1.
                case 49: //  0x31 numberOfCopies externally
                    pData.pcl6PageCopies = n;

                    break;
                // A color map counts as color only when the value is 2 and the color space set
                // earlier is RGB.
                case 98: // color Map
                    if (n == 2 && pData.pcl6ColorSpace == DS.colorT.COLOR_RGB)
                    {
                        pData.Color_pcl6 = DS.colorT.COLOR_RGB;
                    }
                    break;
                // Stores the size that the next 0x46 operator skips.
                case 146: // 0x92 Unsupported private Code for File Size for VU
                    pData.pcl6VUDataSize = n;
                    break;
            }
            return 0;

        }

        //----------------------  PCL5 ---------------------------------------------------

        private void ParserPCL()
        {
            // Starts in HP-GL context when the language was entered as HP-GL.
            int Context = (pData.PDLType == DS.pdlT.PDL_HPGL) ? HPGL_CONTEXT : PCL_CONTEXT;

            pData.ParseTab = pData.InitTab;
            pData.buildParserTree(pData.InitTab);
            // Resets the per-parse state: no mark on the page, one-byte text, palettes 0–254 all
            // black-and-white, palette 0 and no current pen.
            pData.PrintOnPage = false;
            pData.pcl5TextParse = DS.pcl5TextParseT.ONE_CHAR;
            for (int i = 0; i < 255; i++)
            {
                pData.pcl5Palette[i].Bits = 0;
                pData.pcl5Palette[i].Color = DS.colorT.COLOR_BW;
                for (int j = 0; j < pData.pcl5Palette[i].Map.Length; j++)
                {
                    pData.pcl5Palette[i].Map[j] = DS.colorT.COLOR_BW;
                }
            }
            pData.pcl5CurrPalette = 0;
            pData.pcl5ForeGround = DS.colorT.COLOR_BW;
            pData.HPGLCurrentPen = -1;
            Log.Info("Parsing PCL5 document");
            try
            {
                while (true)
                {
                    byte ch;

                    // In HP-GL context, ParserHPGL runs until an ESC and returns it, so the switch
                    // below hands it to parseESC. The tables are then set back to InitTab.
                    if (Context == HPGL_CONTEXT)
                    {
                        ch = ParserHPGL();
                        // restart PCL5
                        pData.ParseTab = pData.InitTab;
                        pData.buildParserTree(pData.InitTab);
                        pData.PDLType = DS.pdlT.PDL_PCL;
                    }
                    else
                    {
                        pData.PDLType = DS.pdlT.PDL_PCL;
                        ch = GetFifo();
                    }

                    switch (ch)
                    {
                        case 10: // LF
                            pData.LineFeeds++;
                            break;
                        case 12:    // FormFeed
                            // A form feed after printed content counts that page plus any blank
                            // pages before it. A blank page only adds to the pending blank count.
                            // Example: FF, FF, text, FF adds 3 pages, and trailing blank pages are
                            // never counted.
                            if (pData.PrintOnPage)
                            {
                                pData.NewPages += pData.EmptyLastPages + 1;
                                pData.EmptyLastPages = 0;

                                Log.Debug("{0:X8}: FormFeed {1}, Pages({2})", pData.AbsPos, ch, pData.NewPages);
                            }
                            else
                            {
                                pData.EmptyLastPages++;
                                Log.Debug("{0:X8}: FormFeed {1}, Last Page Empty({2})", pData.AbsPos, ch, pData.EmptyLastPages);
                            }

                            pData.PrintOnPage = false;
                            break;
                        // A CR neither counts nor marks the page as printed.
                        case 13:     // del when in string
                            continue;
                        case 27:
                            // An escape can change the context. A UEL returns to ParserRun, which
                            // resumes matching with InitTab.
                            Context = parseESC(Context);
                            if (Context == UEL_CONTEXT)
                                return;
                            continue;
                        default: // other characters
                            // In two-byte text modes the second byte of a character is consumed
                            // here, so it is not read as a control byte. The ONE_OR_TWO mode takes
                            // a second byte after every byte above 32, and the BIT8 mode after
                            // every byte with the high bit set.
                            if (pData.pcl5TextParse == DS.pcl5TextParseT.ONE_OR_TWO_CHAR)
                            {
                                if (ch > 32)
                                    ch = GetFifo();
                            }
                            else if (pData.pcl5TextParse == DS.pcl5TextParseT.BIT8_CHAR && (ch & 128) != 0)
                            {
                                ch = GetFifo();
                            }
                            // Text printed while the foreground color is RGB marks the job as
                            // color.
                            if ((pData.pcl5ForeGround == DS.colorT.COLOR_RGB))
                            {
                                pData.Color_pcl5 = DS.colorT.COLOR_RGB;
                            }

                            pData.PrintOnPage = true;
                            break;
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception exp)
            {
                Log.Error("PCL5Parser: Unexpected error at {0:X8}", pData.AbsPos);
                Log.Error("PCL5parser: Exception", exp);
                throw;
            }
        }


        /// <summary>
        /// Parses one escape sequence after ESC and returns the context to continue in, where 0
        /// means PCL. A two-byte escape acts only on 'E'. A parameterized escape reads a parameter
        /// character, a group character, and then value and selector pairs.
        /// </summary>
        private int parseESC(int Context)
        {
            byte[] Value = newbyte(50);

            byte ch = GetFifo();
            // A final byte in 48–126 makes this a two-byte escape.
            if (ch >= 48 && ch <= 126)
            {
                byte c = (byte)ch;

                // A reset ends the current page when something was printed on it, in the same way
                // as a form feed.
                if (c == 'E')  // esc-E: Reset
                {
                    if (pData.PrintOnPage)
                    {
                        pData.NewPages += pData.EmptyLastPages + 1;
                        pData.EmptyLastPages = 0;
                        pData.PrintOnPage = false;
                    }
                    return 0;
                }
                return Context;
            }
            // Any other byte is logged and ignored, and the context does not change.
            if (ch < 33 || ch > 47)
            {
                Log.Debug("{0:X8}: <Esc> {1:X2} <--- Error", pData.AbsPos, ch);
                return Context;
            }
            char c1 = (char)ch;
            switch (c1)
            {
                // After '%', digits are skipped and the next byte decides. Example: ESC %-12345X
                // reaches '-' and skips "12345X"; ESC %1B enters HP-GL and ESC %0A returns to PCL.
                case '%':
                    byte c2;
                    do
                    {
                        c2 = GetFifo();
                    } while (c2 >= 48 && c2 <= 57);

                    char c3 = (char) c2;
                    switch (c3)
                    {
                        case '-':  // UEL
                            GetFifoCnt(6);
                            Log.Debug("{0:X8}: UEL", pData.AbsPos);
                            return UEL_CONTEXT;
                        case 'A':  // HPGL EXIT
                            Log.Debug("{0:X8}:\tHPGL Exit", pData.AbsPos);
                            return PCL_CONTEXT;
                        case 'B':  // HPGL ENTRY
                            Log.Debug("{0:X8}:\tHPGL Entry", pData.AbsPos);
                            return HPGL_CONTEXT;
                        default:
                            Log.Debug("{0:X8}: {1:X2} <--- Error", pData.AbsPos, c2);
                            return Context;
                    }
                case '&':
                case '(': // symbol set
                case ')': // Font Descriptor
                case '*':
                    // In HP-GL context these parameter bytes end the escape at once, without
                    // consuming a group.
                    if (Context == HPGL_CONTEXT) // Terminal characters
                        return Context;
                    break;
            }
            byte group = GetFifo();
            // Lowercase groups are expected, and '(' or ')' are accepted too. Anything else is
            // only logged and parsing goes on.
            if (group >= 96 && group <= 126)        // no valid group parameter
            {
            }
            else
            {
                if (group == '(' || group == ')')
                {
                }
                else
                {
                    Log.Debug(" ------- No Group Found");
                }
            }
            byte lookAhead = 0x1B;
            byte selector;
            do                                      // get all parameters
            {
                // Each round reads one value and its selector. A lowercase selector means another
                // pair follows in the same escape.
                selector = parseESCValue(Value, Value.Length);
                lookAhead = LookFifo();
                // A selector outside 64–94 and 96–126 makes the escape invalid, and parsing goes
                // back to PCL context.
                if (selector < 96 || selector > 126)
                {
                    if (selector < 64 || selector > 94) // not a valid command format
                    {
                        Log.Debug("{0:X8}: Esc {1}{2}{3}{4} <--Error", pData.AbsPos, (char)ch, (char)group, Encoding.UTF8.GetString(trim(Value)), (char)selector);
                        return PCL_CONTEXT;
                    }
                }
                UInt32 val1;

                // No digits gives 0. A value int.Parse rejects with a FormatException, such as
                // "1.5", also gives 0.
                if (Value[0] == 0)  // no parameter
                {
                    val1 = 0;
                }
                else
                {
                    try
                    {
                        val1 = (UInt32)int.Parse(Encoding.UTF8.GetString(trim(Value)));
                    }
                    catch (FormatException)
                    {
                        val1 = 0;
                    }
                }

                char c4 = (char) ch;
                switch (c4)
                {
                    case '&':
                        // Example: ESC &l2a1S sets the media from PCL id 2, and then, since 'a' is
                        // lowercase, reads "1S" and sets duplex.
                        if (group == 'l')
                        {
                            char c5 = (char)selector;
                            switch (c5)
                            {
                                // Job copies only grow, in the same way as the PJL and PostScript
                                // copies.
                                case 'X': // jobmedia, job copies
                                case 'x':
                                    if (pData.Copies < val1)
                                    {
                                        pData.Copies = val1;
                                    }

                                    break;

                                // A value above 0 sets duplex. A value of 0 sets NO, but never
                                // overrides a YES.
                                case 'S': /* duplex */
                                case 's':
                                    if (val1 > 0)
                                        pData.Duplex = DS.duplexT.DUPLEX_YES;
                                    else
                                        pData.Duplex = (pData.Duplex != DS.duplexT.DUPLEX_YES) ? DS.duplexT.DUPLEX_NO : DS.duplexT.DUPLEX_YES;
                                    break;

                                case 'A': /* Medien */
                                case 'a':
                                    pData.MediaType = FindPaperByPCLID(val1);
                                    break;
                            }

                        }
                        else if (group == 'p') /* ESC & p */
                        {
                            char c5 = (char)selector;
                            switch (c5)
                            {
                                // Selects the palette that later color commands use. Values of 255
                                // and above are ignored.
                                case 'S': /* Position Cursor */
                                case 's': /* Palette selected */
                                    if (val1 < 255)
                                        pData.pcl5CurrPalette = (byte)val1;
                                    break;

                                // Skips the given number of bytes of text data.
                                case 'X': /* Text String PCL5e*/
                                case 'x': /*         PCL XL */
                                    GetFifoCnt(val1);
                                    val1 =0x0000;
                                    break;
                            }
                        }
                        else if (group == 't') /* ESC & t */
                        {
                            char c5 = (char)selector;
                            if (c5 == 'P' || c5 == 'p')
                            {
                                // Sets how ParserPCL reads text bytes: below 2 one byte, 21 one or
                                // two bytes, 38 two bytes after a high-bit byte. Other values
                                // leave the mode unchanged.
                                if (val1 < 2)
                                    pData.pcl5TextParse = DS.pcl5TextParseT.ONE_CHAR;
                                else if (val1 == 21)
                                    pData.pcl5TextParse = DS.pcl5TextParseT.ONE_OR_TWO_CHAR;
                                else if (val1 == 38)
                                    pData.pcl5TextParse = DS.pcl5TextParseT.BIT8_CHAR;

                            }
                        }
                        break;

                    case '*':
                        if (group == 'b')
                        {
                            char c5 = (char)selector;
                            switch (c5)
                            {
                                case 'V': /* Rasterdaten */
                                case 'W':
                                case 'v': /* Rasterdaten */
                                case 'w':
                                    // Raster data counts as color when the current palette is
                                    // marked color. The data is skipped here, and val1 is cleared
                                    // so the 'W' step below does not skip it again but still marks
                                    // the page as printed.
                                    if (pData.pcl5Palette[pData.pcl5CurrPalette].Color == DS.colorT.COLOR_RGB)
                                        pData.Color_pcl5 = DS.colorT.COLOR_RGB;
                                    GetFifoCnt(val1);
                                    val1 = 0;
                                    break;
                            }

                        }
                        else if (group == 'r')
                        {
                            char c5 = (char)selector;
                            // A value other than 1 means color, with 3 taken as RGB and any other
                            // value as CMYK.
                            if ((c5 == 'U' || c5 == 'u') && val1 != 1)
                            {
                                if (val1 == 3)
                                {
                                    pData.Color_pcl5 = DS.colorT.COLOR_RGB;
                                }
                                else
                                {
                                    pData.Color_pcl5 = DS.colorT.COLOR_CMYK;
                                }
                            }
                        }
                        else if (group == 'v')
                        {
                            char c5 = (char)selector;
                            switch (c5)
                            {
                                // The component values are stored as raw text and compared as text
                                // when an 'I' command assigns them. So "255" and "255.0" count as
                                // different.
                                case 'A': /* Cyan */
                                case 'a':
                                    strcpy(pData.pcl5Red, Value);
                                    break;
                                case 'B':
                                case 'b':
                                    strcpy(pData.pcl5Green, Value);
                                    break;
                                case 'C':
                                case 'c':
                                    strcpy(pData.pcl5Blue, Value);
                                    break;
                                case 'I':
                                case 'i': /* rgb invert */
                                    // Assigns the stored components to entry val1 of the current
                                    // palette. If they differ, the palette, the entry and any pen
                                    // below 50 are marked as color; otherwise the entry is
                                    // black-and-white. The components are then cleared for the
                                    // next assignment.
                                    if (val1 < 0 || val1 >= pData.pcl5Palette[0].Map.Length)
                                        break;
                                    if (strcmp(pData.pcl5Red, pData.pcl5Green) != 0 ||
                                        strcmp(pData.pcl5Red, pData.pcl5Blue) != 0)
                                    {
                                        pData.pcl5Palette[pData.pcl5CurrPalette].Color = DS.colorT.COLOR_RGB;
                                        pData.pcl5Palette[pData.pcl5CurrPalette].Map[val1] = DS.colorT.COLOR_RGB;
                                        if (val1 < 50)
                                        {
                                            pData.HPGLPenTab[val1] = DS.colorT.COLOR_RGB;
                                        }
                                    }
                                    else
                                    {
                                        pData.pcl5Palette[pData.pcl5CurrPalette].Map[val1] = DS.colorT.COLOR_BW;
                                    }
                                    memset(pData.pcl5Red, 0, pData.pcl5Red.Length);
                                    memset(pData.pcl5Green, 0, pData.pcl5Green.Length);
                                    memset(pData.pcl5Blue, 0, pData.pcl5Blue.Length);
                                    break;
                                // The foreground takes the color of the selected entry, and text
                                // printed with it is checked in ParserPCL.
                                case 'S':
                                case 's':
                                    if (val1 < 0 || val1 >= pData.pcl5Palette[0].Map.Length)
                                        break;
                                    pData.pcl5ForeGround = pData.pcl5Palette[pData.pcl5CurrPalette].Map[(UInt32)val1];
                                    break;
                                case 'W':
                                case 'w': /* Colorspace */
                                    // Reads three bytes of the configuration data. The second
                                    // decides the bits and whether the palette is color. val1
                                    // drops by 3 so that the 'W' step below skips the rest.
                                    // Example: ESC *v6W reads 3 bytes here and skips 3 there.
                                    byte ch2 = GetFifo();
                                    byte ch3 = GetFifo();  // ch2, ch3 : index and encoding field
                                    byte ch4 = GetFifo();
                                    val1 -= 3;
                                    Log.Debug("{0:X8}:  Configure Image Data: {0}, {1}, {2}", pData.AbsPos, ch2, ch3, ch4);
                                    if (ch3 == 0 || ch3 == 1)
                                        pData.pcl5Palette[pData.pcl5CurrPalette].Bits = ch4;
                                    else if (ch3 == 2)
                                    {
                                        pData.pcl5Palette[pData.pcl5CurrPalette].Color = DS.colorT.COLOR_RGB;
                                        pData.pcl5Palette[pData.pcl5CurrPalette].Bits = 1;
                                    }
                                    else
                                    {
                                        pData.pcl5Palette[pData.pcl5CurrPalette].Color = DS.colorT.COLOR_RGB;
                                        pData.pcl5Palette[pData.pcl5CurrPalette].Bits = 8;
                                    }
                                    break;
                            }
                        }
                        break;
                }

                // 'W' selectors carry val1 bytes of binary data, which are skipped here and mark
                // the page as printed. The &d and &k groups and zero-length '(' or ')' data are
                // the exceptions.
                if (selector == 'w' || selector == 'W')
                {
                    if (ch == '&' && (group == 'd' || group == 'k'))
                    {
                    }
                    else
                    {
                        if (val1 == 0 && (ch == '(' || ch == ')'))
                        {
                        }
                        else
                        {
                            GetFifoCnt(val1);
                            pData.PrintOnPage = true;
                        }
                    }
                }
            } while (selector >= 96 && selector <= 126 && lookAhead != 27);

            // The loop ends on an uppercase selector or when the next byte is ESC, and the parse
            // then stays in PCL context.
            return 0;
        }

        /// <summary>
        /// Reads a numeric value into Value as zero-terminated text and returns the first byte that
        /// is not part of a number, which is the selector. Example: "2a" leaves "2" in Value and
        /// returns 'a'.
        /// </summary>
        private byte parseESCValue(byte[] Value, int valSize)
        {
            int n = 0;
            bool HaveNumber = false;   // 27 is allowed when no numeric value

            byte ch=0;
            while (true)
            {
                // Keeps one byte for the terminator, so the value holds at most valSize - 1 bytes.
                // On overflow the value is cleared and the previous byte is returned.
                if (n > valSize - 2)
                {
                    Log.Debug("{0:X8}: Overflow (PCL5): {1}", pData.AbsPos, Encoding.UTF8.GetString(trim(Value)));
                    Value[0] = 0;
                    return ch;
                }

                ch = GetFifo();
                // Digits, signs and '.' build the value.
                if ((ch >= 48 && ch <= 57) || ch == '+' || ch == '-' || ch == '.')
                {
                    HaveNumber = true;
                    Value[n] = ch;
                    n++;
                    continue;
                }
                // Bytes above 63 or below 32 end the value, as do 58–63, and 32–45 once a digit
                // has been seen. Spaces and similar bytes before the number are skipped.
                if (ch > 63 || ch < 32 || (HaveNumber && ch >= 32 && ch <= 45) || (ch >= 58 && ch <= 63))
                {
                    break;
                }
                if (ch == '/')
                {
                    break;
                }
            }
            Value[n] = 0;
            return ch;
        }

        /// <summary>
        /// Matches HP-GL commands against HPGLTab until an ESC, which it returns so ParserPCL can
        /// handle it. Pen commands return the byte after their parameters, and the next pass uses
        /// that byte instead of reading a new one.
        /// </summary>
        private byte ParserHPGL()
        {
            byte ch = 0;
            // When set, the byte a pen helper returned is matched on the next pass instead of a
            // fresh byte.
            byte processNextchar = 0;
            bool endPen = false;

            pData.ParseTab = pData.HPGLTab;
            pData.buildParserTree(pData.HPGLTab);

            while (true)
            {
                if (processNextchar == 0)
                {
                    ch = GetFifo();
                }
                if (ch == 27)
                {
                    return ch;
                }

                processNextchar = 0;

                int idx = pData.findNext(ch);
                if (idx >= 0)
                {
                    DS.PStringT entry = pData.ParseTab[idx];
                    switch (entry.Type)
                    {
                        // A number-of-pens command resets every pen to black-and-white.
                        case DS.typeT.HPGLNUMBERPEN:
                            int i;
                            for (i = 0; i < pData.HPGLPenTab.Length; i++)
                            {
                                pData.HPGLPenTab[i] = DS.colorT.COLOR_BW;
                            }
                            Log.Debug("{0:X8}: HPGL Number of Pens", pData.AbsPos);
                            break;
                        case DS.typeT.HPGLPENCOLOR:
                            ch = HPGLPenColor();
                            processNextchar = 1;
                            break;
                        case DS.typeT.HPGLSETPEN:
                            ch = HPGLSetPen();
                            processNextchar = 1;
                            break;
                        // Pen down marks the page as printed, and it is logged only the first
                        // time.
                        case DS.typeT.HPGLPENDOWN:
                            pData.PrintOnPage = true;
                            if (endPen == false)
                            {
                                Log.Debug("{0:X8}: HPGL Pen Down", pData.AbsPos);
                            }
                            endPen = true;
                            break;
                        case DS.typeT.HPGLPLOTSIZE:
                            break;
                        // A page command counts pages in the same way as a PCL form feed: a
                        // printed page plus any blank pages pending before it.
                        case DS.typeT.HPGLPAGE:
                            if (pData.PrintOnPage)
                            {
                                pData.NewPages += pData.EmptyLastPages + 1;
                                pData.EmptyLastPages = 0;
                                pData.PrintOnPage = false;
                            }
                            processNextchar = 0;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a pen number and red, green and blue values as decimal numbers separated by
        /// spaces, tabs or commas, and returns the first byte it did not use. Example: "1,255,0,0;"
        /// marks pen 1 as color and returns ';'.
        /// </summary>
        private byte HPGLPenColor()
        {
            byte[] b = newbyte(10);
            byte ch;
            int n;
            int i, red, green, blue;

            do
            {
                ch = GetFifo();
            } while (ch == ' ' || ch == 9);

            // ESC is returned at once so that ParserHPGL can hand it to parseESC.
            if (ch == 27)
            {
                return ch;
            }
            if (ch < '0' || ch > '9')
            {
                return ch;
            }
            n = 1;
            b[0] = ch;
            while (ch >= '0' && ch <= '9' && n < b.Length)
            {
                ch = GetFifo();
                b[n] = ch;
                n++;
            }
            if (ch == 27)
                return ch;
            // A ';' straight after the pen number means no color values follow, and the byte after
            // it is returned.
            if (ch == ';')
            {
                return GetFifo();
            }
            // Replaces the delimiter stored after the digits with the terminator before parsing.
            b[n - 1] = 0;
            i = Int32.Parse(Encoding.UTF8.GetString(trim(b)));
            do
            {
                ch = GetFifo();
            } while (ch == ' ' || ch == 9 || ch == ',');
            if (ch < '0' || ch > '9')
            {
                return ch;
            }
            n = 1;
            b[0] = ch;
            while (ch >= '0' && ch <= '9' && n < b.Length)
            {
                ch = GetFifo();
                b[n] = ch;
                n++;
            }
            b[n - 1] = 0;
            red = Int32.Parse(Encoding.UTF8.GetString(trim(b)));
            do
            {
                ch = GetFifo();
            } while (ch == ' ' || ch == 9 || ch == ',');
            if (ch < '0' || ch > '9')
            {
                return ch;
            }
            n = 1;
            b[0] = ch;
            while (ch >= '0' && ch <= '9' && n < b.Length)
            {
                ch = GetFifo();
                b[n] = ch;
                n++;
            }
            b[n - 1] = 0;
            green = Int32.Parse(Encoding.UTF8.GetString(trim(b)));
            do
            {
                ch = GetFifo();
            } while (ch == ' ' || ch == 9 || ch == ',');
            if (ch < '0' || ch > '9')
            {
                return ch;
            }
            n = 1;
            b[0] = ch;
            while (ch >= '0' && ch <= '9' && n < b.Length)
            {
                ch = GetFifo();
                b[n] = ch;
                n++;
            }
            b[n - 1] = 0;
            blue = Int32.Parse(Encoding.UTF8.GetString(trim(b)));
            Log.Debug("{0:X8}: HPGL Color Pen: {1}, Red: {2}, Green: {3}, Blue: {4}", pData.AbsPos, i, red, green, blue);

            // Only pens 0–49 are tracked. A pen whose components differ is marked as color.
            if (i > -1 && i < 50)
            {
                if (red != green || red != blue)
                {
                    pData.HPGLPenTab[i] = DS.colorT.COLOR_RGB;
                }
            }
            // If the current pen is now a color pen, the HP-GL result becomes color.
            if (pData.HPGLCurrentPen > -1 && pData.HPGLCurrentPen < 50)
            {
                if (pData.HPGLPenTab[pData.HPGLCurrentPen] == DS.colorT.COLOR_RGB)
                {
                    pData.Color_HPGL = DS.colorT.COLOR_RGB;
                }
            }
            // The same pen index also updates the current PCL palette, so a later PCL foreground
            // selection sees the color.
            if (pData.pcl5CurrPalette >= 0 && pData.pcl5CurrPalette < 255 && i > -1 && i < pData.pcl5Palette[0].Map.Length)
            {
                if (red != green || red != blue)
                {
                    pData.pcl5Palette[pData.pcl5CurrPalette].Color = DS.colorT.COLOR_RGB;
                    pData.pcl5Palette[pData.pcl5CurrPalette].Map[i] = DS.colorT.COLOR_RGB;
                }
                else
                {
                    pData.pcl5Palette[pData.pcl5CurrPalette].Map[i] = DS.colorT.COLOR_BW;
                }
            }
            return ch;
        }

        /// <summary>
        /// Reads the pen number and makes it the current pen. Selecting a pen already marked as
        /// color sets the HP-GL result to color.
        /// </summary>
        private byte HPGLSetPen()
        {
            byte[] b = newbyte(10);
            byte ch;
            int n, i;

            do
            {
                ch = GetFifo();
            } while (ch == ' ' || ch == 9);
            if (ch == 27)
                return ch;
            if (ch < '0' || ch > '9')
            {
                return ch;
            }
            n = 1;
            b[0] = ch;
            while (ch >= '0' && ch <= '9' && n < b.Length)
            {
                ch = GetFifo();
                b[n] = ch;
                n++;
            }
            b[n - 1] = 0;
            i = Int32.Parse(Encoding.UTF8.GetString(trim(b)));
            if (i != pData.HPGLCurrentPen)
            {
                Log.Debug("{0:X8}: HPGL Set Pen: {1}", pData.AbsPos, i);
                pData.HPGLCurrentPen = i;
            }
            // Only pens below 50 are checked against the pen table.
            if (i < 50 && pData.HPGLPenTab[i] == DS.colorT.COLOR_RGB)
            {
                pData.Color_HPGL = DS.colorT.COLOR_RGB;
            }
            return ch;
        }

        /// <summary>
        /// Collects the first 20 bytes of the stream into the header buffer across Data calls.
        /// Returns -1 with pSize set to 0 while fewer than 20 bytes have arrived, 1 when they start
        /// with the fixed four-byte signature, and 0 otherwise.
        /// </summary>
        private int CanonPreParseTest(byte[] Buffer, ref UInt32 pSize)
        {
            int size = (int)pSize;

            // Exactly 20 bytes complete the test. Example: a first chunk of 8 bytes is held and -1
            // is returned, and a following chunk of 30 bytes supplies the missing 12.
            if (pData.CanonHeaderSize + size < 20)
            {
                Array.Copy(Buffer, 0, pData.CanonHeader, pData.CanonHeaderSize, size);
                pData.CanonHeaderSize += size;
                pSize = 0;
                return -1;
            }

            // The header size is reset so that the record filter reads its first header from the
            // buffer again. pSize is left alone, so the whole chunk goes on.
            Array.Copy(Buffer, 0, pData.CanonHeader, pData.CanonHeaderSize, 20 - pData.CanonHeaderSize);
            pData.CanonHeaderSize = 0;

            if (pData.CanonHeader[0] == 0xcd && pData.CanonHeader[1] == 0xca && pData.CanonHeader[2] == 0x10 && pData.CanonHeader[3] == 0x00)
            {
                Log.Debug("Canon CPCA signature");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Filters a stream of records. Each record is a 20-byte header with an operation value
        /// (bytes 4–5, low byte first) and a length (bytes 8–9, high byte first), followed by that
        /// many bytes. Only 0x1A00 payloads are kept, minus their first byte, and they are moved to
        /// the front of Buffer; pSize becomes their count. 0x1500 and 0x1800 payloads are read for
        /// copies and duplex, and all other records are dropped.
        /// </summary>
        private int CanonPreParse(byte[] Buffer, ref UInt32 pSize)
        {
            if (pSize == 0)
            {
                return 0;
            }

            // A working copy is used because the kept bytes are written back into Buffer while the
            // loop still reads ahead.
            byte[] b = newbyte((int)pSize);
            if (b == null)
            {
                return -1;
            }

            int bCnt = 0;
            int bSize = (int)pSize;
            int rCnt = 0;
            int resSize = 0;
            // A record left open by the previous call goes on with the header still held.
            int attr = pData.CanonHeader[4] + (pData.CanonHeader[5] << 8);
            // A payload left unfinished by the previous call resumes with the count of bytes still
            // owed.
            int length = pData.CanonMissingSize;

            Array.Copy(Buffer, b, bSize);

            do
            {
                // While a header is incomplete, its bytes are gathered into the header buffer. If
                // the chunk ends first, the loop ends and the next call continues the header.
                if (pData.CanonHeaderSize < 20)
                {
                    if (pData.CanonHeaderSize + bSize < 20)
                    {
                        Array.Copy(b, bCnt, pData.CanonHeader, pData.CanonHeaderSize, bSize);
                        pData.CanonHeaderSize += bSize;
                        bSize = 0;
                        continue;
                    }

                    Array.Copy(b, bCnt, pData.CanonHeader, pData.CanonHeaderSize, 20 - pData.CanonHeaderSize);
                    bCnt += 20 - pData.CanonHeaderSize;
                    bSize -= 20 - pData.CanonHeaderSize;
                    pData.CanonHeaderSize = 20;

                    attr = pData.CanonHeader[4] + (pData.CanonHeader[5] << 8);
                    // The length is read high byte first. Example: byte 8 = 0x01 and byte 9 = 0x02
                    // give 258.
                    length = pData.CanonHeader[9] + (pData.CanonHeader[8] << 8);

                    Log.Debug("Canon CPCA header. length {0}, Operation {1:X4}", length, attr);
                }

                // A pass-through payload that spans several Data calls is continued here.
                // CanonMissingSize carries the bytes still owed from the previous buffer; the other
                // records go on in their own branches below.
                if (pData.CanonMissingSize != 0 && attr == 0x1A00)
                {
                    if (pData.CanonMissingSize > bSize)
                    {
                        Array.Copy(b, bCnt, Buffer, rCnt, bSize);
                        pData.CanonMissingSize -= bSize;
                        resSize += bSize;
                        bSize = 0;
                    }
                    else
                    {
                        Array.Copy(b, bCnt, Buffer, rCnt, pData.CanonMissingSize);
                        rCnt += pData.CanonMissingSize;
                        resSize += pData.CanonMissingSize;
                        bCnt += pData.CanonMissingSize;
                        bSize -= pData.CanonMissingSize;
                        pData.CanonMissingSize = 0;
                        pData.CanonHeaderSize = 0;
                    }
                    continue;
                }

                // The payload goes into the data buffer, limited by its capacity. Once the record
                // is complete, copies or duplex are read from it. Example: data {0x07, 0xD7, 0x00,
                // 0x03} under 0x1500 gives 3 copies.
                if (attr == 0x1500 || attr == 0x1800)
                {
                    int n;
                    pData.CanonMissingSize = length;
                    if (bSize < pData.CanonMissingSize)
                    {
                        n = pData.CanonData.Length - pData.CanonDataSize;
                        if (n > bSize) n = bSize;
                        Array.Copy(b, bCnt, pData.CanonData, pData.CanonDataSize, n);
                        pData.CanonDataSize += n;

                        pData.CanonMissingSize -= bSize;
                        bSize = 0;
                    }
                    else
                    {
                        n = pData.CanonData.Length - pData.CanonDataSize;
                        if (n > bSize) n = bSize;
                        Array.Copy(b, bCnt, pData.CanonData, pData.CanonDataSize, n);
                        pData.CanonDataSize += n;

                        if (attr == 0x1500)
                        {
                            if (pData.CanonData[0] == 0x07 && pData.CanonData[1] == 0xD7)
                            {
                                pData.CanonCopies = pData.CanonData[2] * 0x100u + pData.CanonData[3];
                            }
                        }
                        else if (attr == 0x1800)
                        {
                            if (pData.CanonData[0] == 0x07 && pData.CanonData[1] == 0xDF)
                            {
                                pData.CanonDuplex = pData.CanonData[2];
                            }
                        }
                        // A fresh zeroed buffer is used for the next record, so old bytes cannot
                        // satisfy its checks.
                        pData.CanonData = newbyte(pData.CanonData.Length);
                        pData.CanonDataSize = 0;
                        // Steps past the rest of the payload and clears the header so that the
                        // next record's header is read.
                        bCnt += pData.CanonMissingSize;
                        bSize -= pData.CanonMissingSize;
                        pData.CanonMissingSize = 0;
                        pData.CanonHeaderSize = 0;
                    }
                    continue;
                }
                else if (attr != 0x1A00)
                {
                    // Every other record is skipped. The owed count carries a payload that spans
                    // calls.
                    pData.CanonMissingSize = length;
                    if (pData.CanonMissingSize > bSize)
                    {
                        pData.CanonMissingSize -= bSize;
                        bSize = 0;
                    }
                    else
                    {
                        bCnt += pData.CanonMissingSize;
                        bSize -= pData.CanonMissingSize;
                        pData.CanonMissingSize = 0;
                        pData.CanonHeaderSize = 0;
                    }
                    continue;
                }
                else
                {
                    // A kept payload starts here. Its first byte is dropped, and the remaining
                    // length - 1 bytes are copied into Buffer at rCnt.
                    pData.CanonMissingSize = length;
                    if (bSize > 0)
                    {
                        bCnt++;
                        bSize--;
                        pData.CanonMissingSize--;
                        if (pData.CanonMissingSize > bSize)
                        {
                            Array.Copy(b, bCnt, Buffer, rCnt, bSize);
                            pData.CanonMissingSize -= bSize;
                            resSize += bSize;
                            bSize = 0;
                        }
                        else
                        {
                            Array.Copy(b, bCnt, Buffer, rCnt, pData.CanonMissingSize);
                            bCnt += pData.CanonMissingSize;
                            bSize -= pData.CanonMissingSize;
                            rCnt += pData.CanonMissingSize;
                            resSize += pData.CanonMissingSize;
                            pData.CanonMissingSize = 0;
                            pData.CanonHeaderSize = 0;
                        }
                    }
                    continue;
                }
            } while (bSize > 0);

            // Data queues only the kept bytes, and a chunk that holds only headers and dropped
            // records queues nothing.
            pSize = (uint)resSize;
            return 0;
        }

    }
}
