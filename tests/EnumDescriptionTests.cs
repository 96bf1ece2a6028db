/*
 * Checks by reflection that MacProgram.IoReg carries an EnumDescriptionAttribute whose Description
 * reads IoReg.
 */
using System.Reflection;
using evnoRia.Core.ComponentModel;
using evnoRia.Core.ComponentModel.Enums;
using Xunit;

namespace Tests
{
    public class EnumDescriptionTests
    {
        [Fact]
        public void MacProgramIoRegCarriesItsDescription()
        {
            var field = typeof(MacProgram).GetField(nameof(MacProgram.IoReg));
            Assert.Equal("IoReg", field.GetCustomAttribute<EnumDescriptionAttribute>().Description);
        }
    }
}
