/*
 * Decodes signature data held as printable bytes into pen strokes and draws them on a bitmap. The
 * data is a run of segments, each opened by a byte in 0x60–0x6F and closed by the next 0x70 byte.
 * A 4-byte header gives a segment's absolute start point, and each following group of 3 bytes
 * gives a signed x and y offset. The offsets are summed into point lists, which are drawn as black
 * lines on a white image of the screen resolution, scaled from touch coordinates. Null or empty
 * data, bytes outside 0x20–0x7F and missing segment markers throw.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;

namespace PrilaRo.DeviceFramework.Data
{
    public static class Signature
    {
        public static Bitmap TriBaToBitmap(byte[] signatureData, Point touchResolution, Point screenResolution)
        {
            if (signatureData == null)
            {
                throw new ArgumentNullException("signatureData", "The provided signature data is null.");
            }

            if (signatureData.Length == 0)
            {
                throw new System.IO.InvalidDataException("The provided signature data is empty.");
            }

            // verify that the provided data only contains the allowed character range
            for (var i = 0; i < signatureData.Length; i++)
            {
                var bt = signatureData[i];
                if (bt < 0x20 || bt > 0x7F)
                {
                    throw new System.IO.InvalidDataException($"The signature data contain a byte '0x{bt:X2}' at the index '{i}' that is out of the valid range of 0x20 - 0x7E.");
                }
            }

            // Read all the signature data segments into a list
            var headerData = new byte[4];

            var segmentList = new List<SignatureDataSegment>();
            var index = 0;
            while (index < signatureData.Length)
            {
                // Each pass must begin at a segment start byte. After a segment, the index lands
                // just past that segment's 0x70 byte.
                if (signatureData[index] < 0x60 || signatureData[index] > 0x6F)
                {
                    throw new System.IO.InvalidDataException("Unable to locate the signature data segment start.");
                }

                var segmentEndIndex = Array.IndexOf(signatureData, (byte) 0x70, index);
                if (segmentEndIndex == -1)
                {
                    throw new System.IO.InvalidDataException("Unable to locate the signature data segment end.");
                }

                // Fewer than four remaining bytes cannot hold a header, so decoding stops and only
                // the segments read so far are drawn.
                if (index + 4 > signatureData.Length)
                {
                    break;
                }

                Array.Copy(signatureData, index, headerData, 0, 4);

                // The bytes between the header and the 0x70 byte are point data. If there are
                // none, the segment is skipped and no stroke is added.
                var nCount = segmentEndIndex - index - 4;
                int nextScoordSetIndex;
                if (nCount <= 0)
                {
                    nextScoordSetIndex = segmentEndIndex - index + 1;
                }
                else
                {
                    // Only whole 3-byte groups are decoded, so 7 data bytes give 2 offsets and the
                    // seventh byte is ignored. The index still advances over all of them.
                    var csegmentData = new byte[nCount/3*3];
                    Array.Copy(signatureData, index + 4, csegmentData, 0, csegmentData.Length);

                    var pointSegmentList = new List<Point>();
                    for (var i = 0; i < csegmentData.Length; i = i + 3)
                    {
                        // Each offset has 9 bits. Six come from the first byte (x) or the second
                        // byte (y) after subtracting 0x20, and three come from the third byte:
                        // bits 3–5 for x and bits 0–2 for y.
                        var xDelta = ((((csegmentData[i] - 0x20) & 0x3F) << 3) | (((csegmentData[i + 2] - 0x20) & 0x38) >> 3));

                        if ((xDelta & 0x100) != 0)
                        {
                            // Bit 8 is the sign, so the low byte is sign-extended into an int. On
                            // a little-endian machine, 0x1FE becomes -2.
                            xDelta = BitConverter.ToInt32(new byte[] { (byte)(xDelta & 0xff), 0xFF, 0xFF, 0xFF }, 0);
                        }

                        var yDelta = ((((csegmentData[i + 1] - 0x20) & 0x3F) << 3) | ((csegmentData[i + 2] - 0x20) & 0x7));

                        if ((yDelta & 0x100) != 0)
                        {
                            yDelta = BitConverter.ToInt32(new byte[] { (byte)(yDelta & 0xff), 0xFF, 0xFF, 0xFF }, 0);
                        }

                        pointSegmentList.Add(new Point(xDelta, yDelta));
                    }

                    // Start coordinates have 11 bits. Two high bits come from the first header
                    // byte (bits 2–3 for x, 0–1 for y), six from the second or third header byte,
                    // and three low bits from the fourth, split the same way as the offsets.
                    var segmentX = ((((headerData[1] - 0x20) & 0x3F) | ((headerData[0] & 0xc) << 4)) << 3)
                                   | ((headerData[3] - 0x20) & 0x38) >> 3;

                    var segmentY = ((((headerData[2] - 0x20) & 0x3F) | ((headerData[0] & 0x3) << 6)) << 3)
                                   | ((headerData[3] - 0x20) & 0x7);

                    segmentList.Add(new SignatureDataSegment()
                        {
                            Start = new Point(segmentX, segmentY),
                            Delta = pointSegmentList.ToArray()
                        });

                    // Skips the header, the data and the closing byte, the same distance as
                    // segmentEndIndex - index + 1.
                    nextScoordSetIndex = nCount + 5;
                }

                index += nextScoordSetIndex;
            }

            // Overall image size
            var xMin = int.MaxValue;
            var xMax = int.MinValue;
            var yMin = int.MaxValue;
            var yMax = int.MinValue;

            // Create a list of point lists
            var lineSegments = new List<List<Point>>();

            foreach (var segment in segmentList)
            {
                // The start point is the stroke's first point, and each offset is added to the
                // previous point, so the stroke is a running sum.
                var current = segment.Start;
                var points = new List<Point>() {current};
                foreach (var change in segment.Delta)
                {
                    current = new Point(current.X + change.X, current.Y + change.Y);
                    points.Add(current);
                    
                    // Record how big the image will be
                    if (current.X < xMin) xMin = current.X;
                    if (current.X > xMax) xMax = current.X;
                    if (current.Y < yMin) yMin = current.Y;
                    if (current.Y > yMax) yMax = current.Y;
                }

                lineSegments.Add(points);
            }

            // The scale transform maps touch coordinates onto the screen-sized bitmap. For
            // example, touch 2000x1000 drawn onto screen 500x250 scales both axes by 0.25.
            var image = new Bitmap(screenResolution.X, screenResolution.Y);
            using (var gr = Graphics.FromImage(image))
            {
                gr.Clear((Color.White));

                // Properly scale signature data to image size.
                gr.ScaleTransform((float)screenResolution.X / (float)touchResolution.X, (float)screenResolution.Y / (float)touchResolution.Y);

                // draw the lines.
                foreach (var segment in lineSegments)
                {
                    gr.DrawLines(Pens.Black, segment.ToArray());
                }
                // Rotates the image 180 degrees along X axis.
                image.RotateFlip(RotateFlipType.Rotate180FlipX);
            }

            // Rotate180FlipX amounts to a top-to-bottom flip, so the returned image is vertically
            // mirrored from the drawn coordinates.
            return image;
        }

        /// <summary>
        /// Start is an absolute point, and each entry in Delta is an offset from the point before
        /// it.
        /// </summary>
        private struct SignatureDataSegment
        {
            public Point Start { get; set; }

            public Point[] Delta { get; set; }
        }
    }
}
