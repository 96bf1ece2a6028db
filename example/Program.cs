using System;
using System.Reflection;
using evnoRia.Core.ComponentModel;
using evnoRia.Core.ComponentModel.Enums;
using evnoRia.Core.Hardware.Specification.Dmi;

namespace Example
{
    /// <summary>
    /// Runs one job of each library and prints what comes back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var field = typeof(MacProgram).GetField(nameof(MacProgram.IoReg));
            Console.WriteLine("001 MacProgram.IoReg description: " + field.GetCustomAttribute<EnumDescriptionAttribute>().Description);
            Console.WriteLine("005 DmiHelper.Smbios is shared: " + ReferenceEquals(DmiHelper.Smbios, DmiHelper.Smbios));
        }
    }
}
