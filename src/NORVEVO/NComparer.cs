/*
 * Orders two INotify objects by Priority, so a lower priority sorts first (for example 1 before 3)
 * and equal priorities compare as 0. A null argument throws ArgumentException. So does any
 * argument whose GetType() is not INotify itself.
 */
using System;
using System.Collections.Generic;

namespace SolmeRo.NORVEVO
{
    internal class NComparer : System.Collections.IComparer
    {
        private const string DIFF_TYPE = "Type different.";
        private const string NULL_PARAMS = "Params Cann't Be Null.";

        int System.Collections.IComparer.Compare(Object x, Object y)
        {
            if (x == null || y == null)
            {
                throw new ArgumentException(NULL_PARAMS);
            }
            if (!x.GetType().Equals(typeof(INotify)) || !y.GetType().Equals(typeof(INotify)))
            {
                throw new ArgumentException(DIFF_TYPE);
            }
            INotify n1 = (INotify)x;
            INotify n2 = (INotify)y;
            if (n1.Priority > n2.Priority)
                return 1;
            else if (n1.Priority < n2.Priority)
                return (-1);
            else
                return (0);
        }
    }
}
