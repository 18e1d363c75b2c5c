using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace DeviceFramework.Data
{
    public static class Signature
    {
        /// <summary>
        /// An structure representing a single section of signature data.
        /// An array of this structure can be used to represent a full signature.
        /// </summary>
        private struct SignatureDataSegment
        {
            /// <summary>
            /// The start coordinate is absolute. Each delta is added to the previous point, not to
            /// the start.
            /// </summary>
            private Point m_start;
            private Point[] m_delta;

            /// <summary>
            /// Gets or sets the starting coordinates of the signature data.
            /// </summary>
            public Point Start { get { return m_start; } set { m_start = value; } }
            /// <summary>
            /// Gets or sets the relative coordinates representing the signature.
            /// </summary>
            public Point[] Delta { get { return m_delta; } set { m_delta = value; } }
        }

        /// <summary>
        /// Converts the provided TriBa signature data to a
        /// configuration modified <see cref="Bitmap"/> object.
        /// </summary>
        /// <param name="signatureData">The TriBa signature data to convert.</param>
        /// <param name="touchResolution">The resolution of the touch screen that was used to capture the signature.</param>
        /// <param name="screenResolution">The resolution in which the display should be formated.</param>
        public static Bitmap TriBaToBitmap(byte[] signatureData, Point touchResolution, Point screenResolution)
        {
            // The input must hold only printable ASCII (0x20 to 0x7E). Every field is later read
            // as a byte minus 0x20.
            if (signatureData == null) throw new ArgumentNullException("signatureData", "The provided signature data is null.");
            if (signatureData.Length == 0) throw new InvalidDataException("The provided signature data is empty.");

            //Validate data
            for (int i = 0; i < signatureData.Length; i++)
            {
                byte b = signatureData[i];
                if (b < 0x20 || b > 0x7E) throw new InvalidDataException(string.Format("The signature data contain a byte '0x{0:X2}' at the index '{1}' that is out of the valid range of 0x20 - 0x7E.", b, i));
            }

            byte[] segmentHeader = new byte[4];
            List<SignatureDataSegment> signatureSegments = new List<SignatureDataSegment>();

            //Parse the signature data
            for (int i = 0; i < signatureData.Length;)
            {
                //Look for the segment start marker (0x60-0x6F)
                if (signatureData[i] < 0x60 || signatureData[i] > 0x6F) throw new InvalidDataException("Unable to locate the signature data segment start.");

                //Look for the segment end marker (0x70)
                int segmentEnd = Array.IndexOf(signatureData, (byte)0x70, i);
                // The marker search starts at the segment start, so a missing 0x70 anywhere ahead
                // rejects the whole input.
                if (segmentEnd == -1) throw new InvalidDataException("Unable to locate the signature data segment end.");

                //Break if the segment header doesn't exist
                if (i + 4 > signatureData.Length)
                {
                    // Any segment parsed before this point is still drawn.
                    break;
                }

                //Process segment
                Array.Copy(signatureData, i, segmentHeader, 0, 4);
                // Four header bytes come first, so the control length is the byte count between
                // the header and the 0x70 marker. Any remainder after grouping in threes is
                // dropped.
                int segmentControlLength = segmentEnd - i - 4;
                if (segmentControlLength > 0)
                {
                    //Parse
                    byte[] controlData = new byte[segmentControlLength / 3 * 3];
                    Array.Copy(signatureData, i + 4, controlData, 0, controlData.Length);

                    List<Point> delta = new List<Point>();
                    for (int j = 0; j < controlData.Length; j += 3)
                    {
                        // Each delta uses three bytes, each byte minus 0x20. X takes 6 high bits
                        // from the first byte and 3 bits from the third (mask 0x38), 9 bits in
                        // all. Example: bytes 0x21, 0x20, 0x28 give X = (1 << 3) | 1 = 9.
                        int deltaX = (((((controlData[j] - 0x20) & 0x3F) << 3) | (((controlData[j + 2] - 0x20) & 0x38) >> 3)));
                        // Bit 8 set marks a negative 9-bit value. The low byte is kept and the
                        // upper 24 bits are filled with ones, so X = 0x1FF becomes -1.
                        if ((deltaX & 0x100) != 0)
                        {
                            byte[] data = new byte[] { 0x00, 0xFF, 0xFF, 0xFF };
                            data[0] = (byte)(deltaX & 0xFF);

                            deltaX = BitConverter.ToInt32(data, 0);
                        }

                        // Y takes 6 bits from the second byte and the low 3 bits of the third,
                        // with the same 9-bit signed range as X.
                        int deltaY = (((((controlData[j + 1] - 0x20) & 0x3F) << 3) | ((controlData[j + 2] - 0x20) & 0x7)));
                        if ((deltaY & 0x100) != 0)
                        {
                            byte[] data = new byte[] { 0x00, 0xFF, 0xFF, 0xFF };
                            data[0] = (byte)(deltaY & 0xFF);

                            deltaY = BitConverter.ToInt32(data, 0);
                        }

                        delta.Add(new Point(deltaX, deltaY));
                    }

                    signatureSegments.Add(new SignatureDataSegment
                    {
                        Start = new Point(
                            (((((segmentHeader[1] - 0x20) & 0x3F) | ((segmentHeader[0] & 0xC) << 4)) << 3) | (((segmentHeader[3] - 0x20) & 0x38) >> 3)),
                            (((((segmentHeader[2] - 0x20) & 0x3F) | ((segmentHeader[0] & 0x3) << 6)) << 3) | ((segmentHeader[3] - 0x20) & 0x7))),

                        Delta = delta.ToArray()
                    });

                    //Proceed to next segment
                    i += (segmentControlLength + 5);
                    // Skipping control length plus 5 (4 header bytes and the marker) lands just
                    // after the 0x70. A segment with no deltas falls through below and is never
                    // added.
                    continue;
                }

                //Proceed to next segment
                i += (segmentEnd - i + 1);
            }

            //Process pixels
            int xMin = Int32.MaxValue, xMax = Int32.MinValue;
            int yMin = Int32.MaxValue, yMax = Int32.MinValue;

            List<List<Point>> lines = new List<List<Point>>();

            foreach (SignatureDataSegment segment in signatureSegments)
            {
                // The start point is drawn but not counted in the min/max bounds. Those bounds are
                // not used afterwards.
                Point point = segment.Start;
                List<Point> line = new List<Point>(new Point[] { point });

                foreach (Point p in segment.Delta)
                {
                    point = new Point(point.X + p.X, point.Y + p.Y);
                    line.Add(point);

                    if (point.X < xMin) xMin = point.X;
                    if (point.X > xMax) xMax = point.X;

                    if (point.Y < yMin) yMin = point.Y;
                    if (point.Y > yMax) yMax = point.Y;
                }

                lines.Add(line);
            }

            //Create bitmap
            Bitmap img = new Bitmap(screenResolution.X, screenResolution.Y);
            // The scale factors come from an integer division cast to float. A touch resolution of
            // zero on either axis gives an infinite scale.
            using (Graphics g = Graphics.FromImage(img))
            {
                // Lines are drawn in touch coordinates, then mapped to screen size by this
                // transform.
                g.Clear(Color.White);

                //Scale area to view area
                g.ScaleTransform((float)screenResolution.X / touchResolution.X, (float)screenResolution.Y / touchResolution.Y);

                //Draw pixels
                foreach (List<Point> lineData in lines) g.DrawLines(Pens.Black, lineData.ToArray());

                //Rotate to normal
                img.RotateFlip(RotateFlipType.Rotate180FlipX);
            }

            //Return
            return img;
        }
    }
}
