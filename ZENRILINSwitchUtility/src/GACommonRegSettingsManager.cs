/*
 * Stores typed settings under one current-user registry key fixed at construction: strings, 32-bit
 * DWORDs, binary data, string lists and colors packed into a DWORD. Every setter opens the key
 * with CreateSubKey, so the key is created on first write; getters open it read-only and fall back
 * to null, a default, an empty list or (-1,-1,-1,-1) when the key or value is missing. The two
 * delete methods catch all exceptions and only print messages to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace GallaRo
{
    public class GACommonRegSettingsManager
    {
        /// <summary>
        /// Path under HKEY_CURRENT_USER that all getters and setters, and DeleteRegistryKey, work
        /// on.
        /// </summary>
        private readonly string baseRegistryKeyPath;

        public GACommonRegSettingsManager(string baseRegistryKeyPath)
        {
            this.baseRegistryKeyPath = baseRegistryKeyPath;
        }

        /// <summary>
        /// 删除指定项下的键值。如果指定的键值不存在，则不执行任何操作。
        /// </summary>
        /// <param name="keyName">项名称</param>
        /// <param name="valueName">值名称</param>
        public void DeleteRegistryValue(string keyName, string valueName)
        {
            try
            {
                // keyName here is a full path under HKEY_CURRENT_USER, not one relative to
                // baseRegistryKeyPath as in DeleteRegistryKey.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, true))
                {
                    if (key != null)
                    {
                        // With false, a missing value is ignored without an exception, and the
                        // success line below still prints.
                        key.DeleteValue(valueName, false);
                        Console.WriteLine($"Value '{valueName}' deleted successfully.");
                    }
                    else
                    {
                        Console.WriteLine($"Registry key '{keyName}' not found.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures such as missing write access only reach the console; the caller gets no
                // signal.
                Console.WriteLine("Error deleting registry value: " + ex.Message);
            }
        }

        /// <summary>
        /// 删除整个项。如果指定的项不存在，则不执行任何操作。
        /// </summary>
        /// <param name="keyName">项名称</param>
        public void DeleteRegistryKey(string keyName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(baseRegistryKeyPath, true))
                {
                    if (key != null)
                    {
                        // Removes keyName with all its subkeys below the base key; false lets a
                        // missing subkey pass without an exception.
                        key.DeleteSubKeyTree(keyName, false);
                        Console.WriteLine($"Key '{keyName}' deleted successfully.");
                    }
                    else
                    {
                        Console.WriteLine($"Base registry key '{baseRegistryKeyPath}' not found.");
                    }
                }
            }
            catch (Exception ex)
            {
                // As in DeleteRegistryValue, errors are printed and not rethrown.
                Console.WriteLine("Error deleting registry key: " + ex.Message);
            }
        }

        /// <summary>
        /// 设置颜色
        /// </summary>
        /// <param name="keyName">名称</param>
        /// <param name="red">红色值,0-255</param>
        /// <param name="green">绿色值,0-255</param>
        /// <param name="blue">蓝色值,0-255</param>
        /// <param name="alpha">透明度值,0-255</param>
        public void SetColorValue(string keyName, int red, int green, int blue, int alpha)
        {
            // Packs bytes as alpha, blue, green, red from high to low: red 0x11, green 0x22, blue
            // 0x33, alpha 0x44 gives 0x44332211; alpha of 128 or more makes the int negative, and
            // components above 255 spill into the neighbouring byte.
            int colorValue = (alpha << 24) | (blue << 16) | (green << 8) | red;
            SetDWordValue(keyName, colorValue);
        }

        public (int,int,int,int) GetColorValue(string keyName)
        {
            int? colorValue = GetDWordValue(keyName);
            if (colorValue.HasValue)
            {
                // Shifting then masking with 0xFF recovers each byte, so 0x44332211 yields (0x11,
                // 0x22, 0x33, 0x44); the mask also drops the sign bits a negative value carries
                // into the shift.
                int red = colorValue.Value & 0xFF;
                int green = (colorValue.Value >> 8) & 0xFF;
                int blue = (colorValue.Value >> 16) & 0xFF;
                int alpha = (colorValue.Value >> 24) & 0xFF;

                return (red, green, blue, alpha);
            }
            // No real component can be negative, so -1 in every slot marks a missing key, a
            // missing value or a value that is not a DWORD.
            return (-1, -1, -1, -1); // Default color if not found
        }

        /// <summary>
        /// 设置值
        /// </summary>
        /// <param name="keyName">项名称</param>
        /// <param name="value">值</param>
        public void SetStringValue(string keyName, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(baseRegistryKeyPath))
            {
                // Stored as REG_SZ; an existing value of another kind under the same name is
                // replaced.
                key.SetValue(keyName, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// 读取值
        /// </summary>
        /// <param name="keyName">项名称</param>
        /// <returns>读取到的值,null:表示读取失败</returns>
        public string GetStringValue(string keyName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(baseRegistryKeyPath))
            {
                if (key != null)
                {
                    // "as string" yields null both for a missing value and for one of another
                    // kind, such as a DWORD.
                    return key.GetValue(keyName) as string;
                }
            }
            return null;
        }

        /// <summary>
        /// 读取值
        /// </summary>
        /// <param name="keyName">项名称</param>
        /// <returns>读取到的值,null:表示读取失败</returns>
        public string GetStringValue(string keyName, string defaultValue = null)
        {
            // A call with only keyName binds to the overload above, because C# prefers the
            // candidate with no omitted optional parameters; this one runs only when defaultValue
            // is passed.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(baseRegistryKeyPath))
            {
                if (key != null)
                {
                    string value = key.GetValue(keyName) as string;
                    // An empty string counts as missing and is replaced by defaultValue, unlike
                    // the overload above, which returns it.
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// 设置32位DWORD类型的值
        /// </summary>
        /// <param name="keyName">项名称</param>
        /// <param name="value">值</param>
        public void SetDWordValue(string keyName, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(baseRegistryKeyPath))
            {
                key.SetValue(keyName, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// 读取32位DWORD类型的值
        /// </summary>
        /// <param name="keyName">项名称</param>
        /// <returns>读取到的值,null:表示读取失败</returns>
        public int? GetDWordValue(string keyName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(baseRegistryKeyPath))
            {
                if (key != null)
                {
                    object value = key.GetValue(keyName);
                    // Only a REG_DWORD comes back as int; a QWORD, which comes back as long, or a
                    // string of digits gives null.
                    if (value is int)
                    {
                        return (int)value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 设置二进制数据的值
        /// </summary>
        /// <param name="keyName">项名称</param>
        /// <param name="value">值</param>
        public void SetBinaryValue(string keyName, byte[] value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(baseRegistryKeyPath))
            {
                key.SetValue(keyName, value, RegistryValueKind.Binary);
            }
        }

        /// <summary>
        /// 读取二进制数据的值
        /// </summary>
        /// <param name="keyName">项名称</param>
        /// <returns>读取到的值,null:表示读取失败</returns>
        public byte[] GetBinaryValue(string keyName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(baseRegistryKeyPath))
            {
                if (key != null)
                {
                    // null when the value is missing or is not binary data.
                    return key.GetValue(keyName) as byte[];
                }
            }
            return null;
        }

        /// <summary>
        /// 读取字符串列表
        /// </summary>
        /// <param name="valueName">项名称</param>
        /// <returns>读取到的值</returns>
        public List<string> GetStringList(string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(baseRegistryKeyPath))
            {
                if (key != null)
                {
                    // A multi-string value comes back as string[]; a missing value gives null and
                    // so an empty list, while a value of another kind makes this cast throw
                    // InvalidCastException.
                    var stringArray = (string[])key.GetValue(valueName);
                    if (stringArray != null)
                    {
                        return stringArray.ToList();
                    }
                }
            }
            // Never null, so callers can iterate the result directly.
            return new List<string>();
        }

        /// <summary>
        /// 设置字符串列表
        /// </summary>
        /// <param name="valueName">项名称</param>
        /// <param name="stringList">值</param>
        public void SetStringList(string valueName, List<string> stringList)
        {
            // stringList must not be null; ToArray throws ArgumentNullException on null.
            string[] nameArray = stringList.ToArray();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(baseRegistryKeyPath))
            {
                key.SetValue(valueName, nameArray, RegistryValueKind.MultiString);
            }
        }
    }
}
