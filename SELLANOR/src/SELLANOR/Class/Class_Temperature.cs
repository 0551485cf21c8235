/*
 * Converts integer Celsius to Fahrenheit; integer division truncates, so 21°C gives 69.
 */
using System;

namespace SELLANOR.Class
{
    public class Class_Temperature
    {
        public int cTof(int c) //摄氏度转换华氏度
        {
            return (c * 9) / 5 + 32;
        }
    }
}
