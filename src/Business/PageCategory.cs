/*
 * Models a nested category parsed from a dash-separated id such as "PA12-PT3". Each segment is a
 * letter code followed by a number, and each segment's Owner is the segment before it. Parse
 * returns the last, deepest segment, and Level and ToLongString walk up the Owner chain from
 * there.
 */
using System.Linq;
using System;
using System.Collections.Generic;

namespace Draridex.AlsaliaDownloader.Business
{
    [Serializable]
    public class PageCategory
    {
        private PageCategory()
        {
        }

        public PageCategory Owner { get; private set; }

        public string Code { get; private set; }

        public int Number { get; private set; }

        /// <summary>
        /// Counts the segments from the root down to this one. For "PA12-PT3", the returned PT
        /// segment has Level 2.
        /// </summary>
        public int Level
        {
            get
            {
                if (this.Owner == null)
                {
                    return 1;
                }
                else
                {
                    return this.Owner.Level + 1;
                }
            }
        }

        /// <summary>
        /// Joins only the codes, without their numbers, so "PA12-PT3" gives "PA-PT".
        /// </summary>
        public string ToLongString()
        {
            if (this.Owner == null)
            {
                return this.Code;
            }
            else
            {
                return string.Format("{0}-{1}", this.Owner.ToLongString(), this.Code);
            }
        }

        public static PageCategory Parse(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }
            List<PageCategory> categories = new List<PageCategory>();
            foreach (var category in data.Split('-'))
            {
                // Counts trailing digits by reading the segment backwards. For "PT3", digitCount
                // is 1, the code is "PT" and the Number is 3. A segment with no trailing digits
                // passes "" to Convert.ToInt32, which throws FormatException.
                int digitCount = category.Reverse().OfType<char>().TakeWhile(x => char.IsDigit(x)).Count();
                var code = category.Substring(0, category.Length - digitCount);
                categories.Add(
                    new PageCategory()
                    {
                        Code = code,
                        Number = Convert.ToInt32(category.Substring(code.Length))
                    });
            }
            // Links the segments from left to right, so only the first segment has no Owner.
            for (int i = 1; i < categories.Count; i++)
            {
                categories[i].Owner = categories[i - 1];
            }
            return categories.Last();
        }

        /// <summary>
        /// The hash uses Code alone. Equal categories therefore hash alike, and categories that
        /// differ only in number or owners collide.
        /// </summary>
        public override int GetHashCode() => this.Code.GetHashCode();

        public override bool Equals(object obj)
        {
            var other = obj as PageCategory;
            // Checks Level and Code up front. The loop below compares each owner's Code and
            // Number, but this instance's own Number is never compared.
            if (other == null || other.Level != this.Level || other.Code != this.Code)
            {
                return false;
            }
            var thisCurrent = this;
            var otherCurrent = other;
            // Equal levels guarantee that otherCurrent.Owner is non-null whenever
            // thisCurrent.Owner is, so both chains are walked in step.
            while (thisCurrent.Owner != null)
            {
                if (thisCurrent.Owner.Code != otherCurrent.Owner.Code || thisCurrent.Owner.Number != otherCurrent.Owner.Number)
                {
                    return false;
                }
                thisCurrent = thisCurrent.Owner;
                otherCurrent = otherCurrent.Owner;
            }
            return true;
        }
    }
}
