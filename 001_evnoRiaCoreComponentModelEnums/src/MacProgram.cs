using System;

namespace evnoRia.Core.ComponentModel.Enums
{
    /// <summary>
    /// Specifies constants defining mac programs enumeration.
    /// </summary>
    [Serializable]
    public enum MacProgram
    {
        /// <summary>
        /// <b>IoReg</b> mac program.
        /// </summary>
        [EnumDescription("IoReg")]
        IoReg,
    }
}
