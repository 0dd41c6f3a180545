/*
 * Describes one stamp placement in a PDF: its kind, page or pages, a rectangle given by left and
 * bottom with y growing upward, the image bytes and cross-stamp settings. The class is
 * serializable, but the image object and the per-page cross rectangles live in non-serialized
 * caches. IsIntersectWithRectangle decides whether two stamps would overlap. It first matches
 * pages, then tests rectangles. A Single stamp uses PageNumber, a Multi stamp repeats one
 * rectangle on every page in PageList, and a Cross stamp takes a separate rectangle for each page
 * from SetStampRectangles. Equality and hashing cover geometry, page, type and page-list order
 * only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SynoVel.Providers;

namespace SynoVel
{
    /// <summary>
    /// Pdf签章
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class PdfStamp
    {
        /// <summary>
        /// Not serialized: after deserialization this is null until SetStampRectangles runs again,
        /// and until then GetStampRectangleByPageNumber returns null for every page.
        /// </summary>
        [NonSerialized]
        private StampRectangle[] _stampRectangles;
        /// <summary>
        /// Not serialized; the StampImage getter rebuilds it on demand from ImageRawData.
        /// </summary>
        [NonSerialized]
        private StampImage _stampImage;

        /// <summary>
        /// 签章类型
        /// </summary>
        public StampType Type { get; set; }

        /// <summary>
        /// 页码
        /// </summary>
        public int PageNumber { get; set; }

        /// <summary>
        /// Left
        /// </summary>
        public double Left { get; set; }

        /// <summary>
        /// Bottom
        /// </summary>
        public double Bottom { get; set; }

        /// <summary>
        /// 宽
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 高
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// 图片RawData
        /// </summary>
        public byte[] ImageRawData { get; set; }

        /// <summary>
        /// 骑缝章需要签章的页码
        /// </summary>
        public List<int> PageList { get; set; }

        /// <summary>
        /// 是否骑缝章配置
        /// </summary>
        public CrossStampConfig CrossConfig { get; set; }

        /// <summary>
        /// 签名域透明度
        /// </summary>
        public SignatureTransparentMode TransparentMode { get; set; }


        /// <summary>
        /// 图片
        /// </summary>
        public StampImage StampImage
        {
            get
            {
                if (_stampImage != null)
                    return _stampImage;
                // The first read builds the image from ImageRawData and caches it. If ImageRawData
                // alone is reassigned later, the cached image does not follow.
                return _stampImage = new StampImage(ImageRawData);
            }
            set
            {
                _stampImage = value;
                // Keeps ImageRawData in step with the image, so the serialized form still carries
                // the picture.
                ImageRawData = _stampImage.Bytes;
            }
        }

        public bool IsIntersectWithRectangle(PdfStamp stamp)
        {
            // The outer switch is on this stamp's type and the inner one on the other stamp's
            // type. Any combination not listed reaches a break and ends with false.
            switch (Type)
            {
                case StampType.Single:
                    switch (stamp.Type)
                    {
                        case StampType.Single:
                            return PageNumber == stamp.PageNumber && IsRectangesIntersect(
                                Left, Bottom, Width, Height,
                                stamp.Left, stamp.Bottom, stamp.Width, stamp.Height);
                        case StampType.Multi:
                            // A Multi stamp puts its single rectangle on each page of its
                            // PageList, so one page check and one rectangle test are enough.
                            return
                                stamp.PageList.Contains(PageNumber) && IsRectangesIntersect(
                                    Left, Bottom, Width, Height,
                                    stamp.Left, stamp.Bottom, stamp.Width, stamp.Height);
                        case StampType.Cross:
                            // Only the part of the cross stamp lying on this page can overlap, so
                            // that part's rectangle is looked up by page.
                            if (!stamp.PageList.Contains(PageNumber))
                                return false;
                            var stampRectangle = stamp.GetStampRectangleByPageNumber(PageNumber);

                            return IsRectangesIntersect(
                                Left, Bottom, Width, Height,
                                stampRectangle.Left, stampRectangle.Bottom, stampRectangle.Width,
                                stampRectangle.Height);
                    }
                    break;
                case StampType.Multi:
                    {
                        switch (stamp.Type)
                        {
                            case StampType.Single:
                                return PageList.Contains(stamp.PageNumber) &&
                                       IsRectangesIntersect(
                                           Left, Bottom, Width, Height,
                                           stamp.Left, stamp.Bottom, stamp.Width, stamp.Height);
                            case StampType.Multi:
                                // Both stamps repeat one rectangle on every listed page, so
                                // sharing any page plus a single rectangle test decides the
                                // result.
                                return GetSamePageList(stamp).Count != 0
                                    && IsRectangesIntersect(
                                    Left, Bottom, Width, Height,
                                    stamp.Left, stamp.Bottom, stamp.Width, stamp.Height);
                            case StampType.Cross:
                                // Each shared page has a different cross part, so every shared
                                // page is tested, and the first overlap returns true.
                                var samePageList = GetSamePageList(stamp);

                                foreach (int pageNumber in samePageList)
                                {
                                    var stampRectangle = stamp.GetStampRectangleByPageNumber(pageNumber);

                                    if (IsRectangesIntersect(
                                        Left, Bottom, Width, Height,
                                        stampRectangle.Left, stampRectangle.Bottom,
                                        stampRectangle.Width, stampRectangle.Height))
                                        return true;
                                }
                                return false;
                        }
                        break;
                    }
                case StampType.Cross:
                    {
                        switch (stamp.Type)
                        {
                            case StampType.Single:
                                if (!PageList.Contains(stamp.PageNumber))
                                    return false;
                                var stampRectangle = GetStampRectangleByPageNumber(stamp.PageNumber);

                                return IsRectangesIntersect(
                                    stampRectangle.Left, stampRectangle.Bottom, stampRectangle.Width,
                                    stampRectangle.Height, stamp.Left, stamp.Bottom, stamp.Width, stamp.Height);
                            case StampType.Multi:
                                var samePageList = GetSamePageList(stamp);
                                foreach (int pageNumber in samePageList)
                                {
                                    var stampRectangle2 = GetStampRectangleByPageNumber(pageNumber);

                                    if (IsRectangesIntersect(
                                        stampRectangle2.Left, stampRectangle2.Bottom, stampRectangle2.Width,
                                        stampRectangle2.Height, stamp.Left, stamp.Bottom, stamp.Width, stamp.Height))
                                        return true;
                                }
                                return false;
                            case StampType.Cross:
                                var samePageList2 = GetSamePageList(stamp);
                                // Both stamps are cross stamps, so the two parts lying on the same
                                // shared page are compared, page by page.
                                foreach (int pageNumber in samePageList2)
                                {
                                    var stampRectangle1 = GetStampRectangleByPageNumber(pageNumber);

                                    var stampRectangle2 = stamp.GetStampRectangleByPageNumber(pageNumber);

                                    if (IsRectangesIntersect(
                                        stampRectangle1.Left, stampRectangle1.Bottom, stampRectangle1.Width,
                                        stampRectangle1.Height, stampRectangle2.Left, stampRectangle2.Bottom,
                                        stampRectangle2.Width, stampRectangle2.Height))
                                        return true;
                                }
                                return false;
                        }
                        break;
                    }
            }
            // Reached only when a type combination has no case above.
            return false;
        }

        /// <summary>
        /// Closed-edge test: rectangles that merely touch count as intersecting. For example, left
        /// 0 and width 10 gives right 10. A second rectangle at left 10 passes the check, since 10
        /// &gt; 10 is false, so it overlaps if the vertical ranges also meet.
        /// </summary>
        private static bool IsRectangesIntersect(
         double left1, double bottom1, double width1, double height1,
         double left2, double bottom2, double width2, double height2)
        {
            var right1 = left1 + width1;
            var right2 = left2 + width2;
            var top1 = bottom1 + height1;
            var top2 = bottom2 + height2;
            if (left1 > right2)
                return false;
            if (left2 > right1)
                return false;
            if (bottom1 > top2)
                return false;
            if (bottom2 > top1)
                return false;
            return true;
        }

        public StampRectangle GetStampRectangleByPageNumber(int pageNumber)
        {
            if (_stampRectangles == null)
                return null;
            // Relies on _stampRectangles having the same order as PageList: the part at index i
            // belongs to page PageList[i]. A page that is not found returns null.
            for (int i = 0; i < PageList.Count; ++i)
            {
                if (PageList[i] == pageNumber)
                    return _stampRectangles[i];
            }
            return null;
        }

        private List<int> GetSamePageList(PdfStamp stamp)
        {
            var result = new List<int>();
            // The result keeps this stamp's page order and any duplicate entries it has.
            foreach (int pageNumber in PageList)
            {
                if (stamp.PageList.Contains(pageNumber))
                    result.Add(pageNumber);
            }
            return result;
        }

        public void SetStampRectangles(CrossSignaturePart[] parts)
        {
            // Replaces any earlier rectangles. parts[i] must describe page PageList[i], because
            // lookups index both arrays with the same i.
            _stampRectangles = new StampRectangle[parts.Length];
            for (int i = 0; i < parts.Length; ++i)
            {
                _stampRectangles[i] = new StampRectangle(parts[i]);
            }
        }

        /// <summary>
        /// 获取可导出到COM环境的本对象
        /// </summary>
        public IStamp ToComObject()
        {
            return new Stamp { PdfStamp = this };
        }

        protected bool Equals(PdfStamp other)
        {
            // The PageLists first match when they are the same reference, which includes both
            // being null. If only one is null the stamps are unequal. Otherwise the lists must
            // hold the same pages in the same order. ImageRawData, CrossConfig and TransparentMode
            // are ignored.
            return Left.Equals(other.Left) && Bottom.Equals(other.Bottom) && Width.Equals(other.Width) &&
                   Height.Equals(other.Height) && PageNumber == other.PageNumber && Type == other.Type &&
                   (Equals(PageList, other.PageList) || PageList != null && other.PageList != null && PageList.SequenceEqual(other.PageList));
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a subclass instance is never equal to a
            // base instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((PdfStamp)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Left.GetHashCode();
                hashCode = (hashCode * 397) ^ Bottom.GetHashCode();
                hashCode = (hashCode * 397) ^ Width.GetHashCode();
                hashCode = (hashCode * 397) ^ Height.GetHashCode();
                hashCode = (hashCode * 397) ^ PageNumber;
                hashCode = (hashCode * 397) ^ (int)Type;
                // The page-list hash depends on order, matching SequenceEqual. For example, [1,2]
                // gives (0*397)^1 = 1, then (1*397)^2 = 399, while [2,1] gives 2, then 794^1 =
                // 795.
                hashCode = (hashCode * 397) ^ (PageList != null ? PageList.Aggregate(0, (h, p) => (h * 397) ^ p) : 0);
                return hashCode;
            }
        }
    }
}
