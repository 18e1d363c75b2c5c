/*
 * Parses a CVM list byte array into CvmListItem objects, each built from a 2-byte rule through the
 * Cvm helpers. Malformed input is marked through IsInvalid instead of throwing.
 */
using System.Collections.Generic;
using DeviceFramework.Data;

namespace DeviceFramework.CommonTypes
{
    class CvmListType
    {
        private List<CvmListItem> _cvmList;
        private bool _isInvalid;

        public List<CvmListItem> CvmList
        {
            get { return _cvmList; }
            set { _cvmList = value; }
        }

        public bool IsInvalid
        {
            get { return _isInvalid; }
            set { _isInvalid = value; }
        }

        public CvmListType(byte[] cvmListBytes)
        {
            // Rejects null, fewer than 8 bytes, or an odd length. CvmList then stays null, so
            // callers must check IsInvalid first.
            if (cvmListBytes == null || cvmListBytes.Length < 8 || (cvmListBytes.Length % 2) != 0)
                IsInvalid = true;
            else
            {
                CvmList = new List<CvmListItem>();
                // Exactly 8 bytes means a header with no rules, which gives an empty list.
                if (cvmListBytes.Length == 8)
                    return;
                // The first 8 bytes are skipped and the rest are read in pairs, so a 12-byte input
                // yields two items, from bytes 8–9 and 10–11. The even-length check keeps i + 1 in
                // range.
                byte[] cvmBytes = cvmListBytes.SubArray(8);
                for (int i = 0; i < cvmBytes.Length; i += 2)
                {
                    CvmList.Add(new CvmListItem {
                        Method = Cvm.GetCvmMethod(cvmBytes[i]),
                        Condition = Cvm.GetCvmCondition(cvmBytes[i + 1]),
                        IsApplyNextRule = Cvm.IsApplyNextRule(cvmBytes[i])});
                }
            }
        }

        public class CvmListItem
        {
            private CvmMethodType _method;
            private CvmConditionType _condition;
            private bool _isApplyNextRule;

            public CvmMethodType Method
            {
                get { return _method; }
                set { _method = value; }
            }

            public CvmConditionType Condition
            {
                get { return _condition; }
                set { _condition = value; }
            }

            public bool IsApplyNextRule
            {
                get { return _isApplyNextRule; }
                set { _isApplyNextRule = value; }
            }
        }
    }
}
