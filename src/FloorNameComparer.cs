/*
 * Orders Revit views by the numbers in their names, so floor views sort numerically rather than
 * alphabetically. Compare finds each name's leading integer and whether it has any digit. Names
 * that start with a number go first, ordered by that number. Otherwise the digits anywhere in the
 * names are compared, and any tie ends in a lower-cased string comparison.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Text;

namespace RevLink
{
    public class FloorNameComparer : IComparer<View>
    {
        /// <summary>
        /// Parses only the run of digits at the start of the name: "12 Level" gives 12 and true,
        /// while "Level 3" gives an empty run and false. A run too long for int also fails and
        /// leaves output at 0.
        /// </summary>
        private bool GetFirstInteger(string name, out int output)
        {
            output = 0;
            var sb = new StringBuilder();
            foreach (char c in name)
            {
                if (char.IsDigit(c))
                {
                    sb.Append(c);
                }
                else
                {
                    break;
                }
            }

            int result;
            if (int.TryParse(sb.ToString(), out result))
            {
                output = result;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Joins every digit regardless of position, so "B2-L10" yields 210; returns 0 when there
        /// are no digits or the joined value overflows int.
        /// </summary>
        private int GetAnyInteger(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name)
            {
                if (char.IsDigit(c))
                {
                    sb.Append(c);
                }
            }

            int result;
            if (int.TryParse(sb.ToString(), out result))
            {
                return result;
            }
            return 0;
        }

        private bool ContainsDigit(string v)
        {
            foreach (var c in v)
            {
                if (char.IsDigit(c))
                {
                    return true;
                }
            }
            return false;
        }

        public int Compare(View x, View y)
        {
            var leftName = x.Name;
            var rightName = y.Name;

            int leftInt;
            int rightInt;

            var integerL = GetFirstInteger(leftName, out leftInt);
            var integerR = GetFirstInteger(rightName, out rightInt);

            if (ContainsDigit(leftName))
            {
                if (ContainsDigit(rightName))
                {
                    if (integerL && integerR)
                    {
                        // "2 Floor" against "10 Floor" compares 2 with 10, so 2 sorts first,
                        // unlike a plain string compare.
                        return leftInt.CompareTo(rightInt);
                    }
                    else if (integerL)
                    {
                        // A name starting with a number sorts before one whose digits appear
                        // later.
                        return -1;
                    }
                    else if (integerR)
                    {
                        return 1;
                    }
                    else
                    {
                        // darn! no luck handling the left and right numbers
                        // do the last ditch: compare whatever we have in terms of numbers
                        var leftNumber = GetAnyInteger(leftName);
                        var rightNumber = GetAnyInteger(rightName);
                        // Equal digit values fall through to the final string comparison.
                        if (leftNumber != rightNumber)
                        {
                            return leftNumber.CompareTo(rightNumber);
                        }
                    }
                }
                else
                {
                    // The right name has no digits, so a left name with a leading number goes
                    // first; otherwise the names are compared as text.
                    if (integerL)
                    {
                        return -1;
                    }

                }
            }
            else
            {
                // left is a string

                if (ContainsDigit(rightName))
                {
                    // the right is a number so it should come before
                    if (integerR)
                    {
                        return 1;
                    }
                }

                // no numbers
                // let's do string compare
                return leftName.ToLower().CompareTo(rightName.ToLower());
            }

            // Lower-casing makes "level A" and "Level A" compare equal.
            return leftName.ToLower().CompareTo(rightName.ToLower());
        }
    }
}
