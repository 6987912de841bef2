/*
 * Delegate signatures for callbacks taking nothing, a byte, string, int or bool, or a bool and an
 * int, plus the programming event handler type.
 */
using System;

namespace PIC32.USBUpgrade
{
    public delegate void DelegateVoidParameter();
	
	public delegate void DelegateByteParameter(Byte bParam);
	
	public delegate void DelegateStringParameter(String strParam);
	
	public delegate void DelegateIntParameter(Int32 iParam);
	
	public delegate void DelegateBoolParameter(Boolean bParam);
	
	public delegate void DelegateBoolIntParameter(Boolean bParam, Int32 iParam);
	
	public delegate void ProgEventHandler(Object sender, ProgEventArgs e);
}
