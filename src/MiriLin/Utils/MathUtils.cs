/*
 * Truncates toward zero after moving the value 0.00005 away from zero, so 2.99996 becomes 3, not
 * 2.
 */
using System;

namespace MiriLin.Utils
{
    public class MathUtils
    {
       private static double MyEpsilon = 0.00005;
        //取整
        //a为计算值
        public static int Truncate(double a)
        {
            if (a >= 0)
                return Convert.ToInt32(Math.Truncate(a + MathUtils.MyEpsilon));
            return Convert.ToInt32(Math.Truncate(a - MathUtils.MyEpsilon));
        }
    
    
    
    }
}
