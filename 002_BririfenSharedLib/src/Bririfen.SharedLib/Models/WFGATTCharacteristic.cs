/*
 * Models one GATT characteristic's metadata and converts between its raw Bluetooth bytes and
 * display text. GetValue decodes bytes according to DataType, applies Exponent scaling, Unit-based
 * rounding and localized unit or label text, and stores the results in CurrentValue and
 * CurrentRawValue. SetValue reverses this for the writable types, producing little-endian integers
 * or single bytes. Formatter, GetUnit and the per-unit bounds are shared by the decoding path and
 * by DisplayMinValue and DisplayMaxValue.
 */
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Resources;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace Bririfen.SharedLib.Models
{
    public class WFGATTCharacteristic
    {
        /// <summary>
        /// Exponent and Unit start as Nothing, so GetValue applies no scaling, rounding or unit
        /// suffix until they are set. The Show* and CanSaveAndRestore values start at -1 instead of
        /// 0.
        /// </summary>
        public WFGATTCharacteristic()
        {
            Exponent = EExponent.Nothing;
            Unit = EUnit.Nothing;

            ShowInDashBoard = -1;
            ShowInInput = -1;
            ShowInRampGenerator = -1;
            ShowInOutput = -1;
            CanSaveAndRestore = -1;
        }

        public Guid Uuid { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Every GetValue call overwrites this. It becomes null when data is null or when no branch
        /// assigns a value, for example a SignalType byte of 7.
        /// </summary>
        public string CurrentValue { get; set; }

        /// <summary>
        /// Holds the decoded number or text before unit formatting, for example 1.5 for a
        /// Kilo-scaled SignedInt32 of 1500. It is left unchanged when data is null.
        /// </summary>
        public string CurrentRawValue { get; set; }

        public string DisplayCurrentValue
        {
            get
            {
                return CurrentValue;
            }
        }

        public string PropertyName { get; set; }

        public EDataType DataType { get; set; }

        public EExponent Exponent { get; set; }

        public EUnit Unit { get; set; }

        public bool IsEncrypted { get; set; }

        public bool Notify { get; set; }

        public bool IsLocked { get; set; }

        public bool IsBlocked { get; set; }

        public bool IsAlwaysEditable { get; set; }

        public bool IsLocalized { get; set; }

        public int ShowInDashBoard { get; set; }

        public int ShowInInput { get; set; }

        public int ShowInRampGenerator { get; set; }

        public int ShowInOutput { get; set; }

        public int CanSaveAndRestore { get; set; }

        public List<string> PossibleValues { get; set; }

        public List<string> PossibleValuesDisplay { get; set; }

        public List<string> DependingValues { get; set; }

        public List<WFGATTDescriptor> GATTDescriptors { get; set; }

        /// <summary>
        /// This gates both DisplayMinValue and DisplayMaxValue; when it is false, both are empty
        /// regardless of MinValue and MaxValue.
        /// </summary>
        public bool HasMinMaxValue { get; set; }

        /// <summary>
        /// A null value makes DisplayMinValue fall back to GetMinValueByUnit.
        /// </summary>
        public int? MinValue { get; set; }

        public int? MaxValue { get; set; }

        /// <summary>
        /// An explicit MinValue takes priority over the per-unit default. For example, a Voltage
        /// characteristic without MinValue shows "-10.0" followed by a space and the localized
        /// voltage unit.
        /// </summary>
        public string DisplayMinValue 
        {
            get 
            { 
                if (!HasMinMaxValue)
                    return string.Empty;

                if (MinValue.HasValue)
                    return Formatter(MinValue.Value) + GetUnit();
                else
                    return Formatter(GetMinValueByUnit()) + GetUnit();
            } 
        }

        /// <summary>
        /// Mirrors DisplayMinValue using MaxValue and GetMaxValueByUnit. For example, a
        /// MilliSeconds unit without MaxValue shows "2000" plus its unit.
        /// </summary>
        public string DisplayMaxValue 
        {
            get 
            {
                if (!HasMinMaxValue)
                    return string.Empty;

                if (MaxValue.HasValue)
                    return Formatter(MaxValue.Value) + GetUnit();
                else
                    return Formatter(GetMaxValueByUnit()) + GetUnit();
            }
        }

        /// <summary>
        /// Returns the display string and caches it in CurrentValue; null data gives null. DataType
        /// matches at most one of the separate if blocks below, so only one conversion runs.
        /// </summary>
        public string GetValue(byte[] data)
        {
            string val = null;
            if (data != null)
            {
                if (IsEncrypted)
                    data = DecryptValue(data);

				if (DataType == EDataType.SignedInt32)
				{
					// Array.Reverse changes the caller's array in place. On a little-endian host
					// this makes the hex string read most significant byte first, so bytes DC 05
					// 00 00 become "000005DC", which parses to 1500.
					if (BitConverter.IsLittleEndian)
						Array.Reverse(data);
					
					// Eight hex digits parse as two's complement, so FFFFFFFF gives -1. Fewer
					// bytes are not sign-extended, and more than four bytes overflow int and
					// throw.
					decimal rawValue = int.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);

					// Decimal division keeps the fraction, so 1500 with Kilo becomes 1.5.
					if (Exponent == EExponent.Kilo)
						rawValue = rawValue / 1000;
					if (Exponent == EExponent.Mega)
						rawValue = rawValue / 1000000;

                    // IsLocalized is consulted only in this SignedInt32 branch, where
                    // GetLocalizedValue may add a Fahrenheit reading.
                    if(IsLocalized)
                        val = GetLocalizedValue(rawValue);
                    else
    					val = Formatter(rawValue) + GetUnit();

					CurrentRawValue = rawValue.ToString();
				}

                // This hex parsing pattern recurs in every single-byte branch below. One byte
                // gives 0 to 255, two or more bytes overflow byte and throw OverflowException, and
                // an empty array gives an empty string and throws FormatException.
                if (DataType == EDataType.Byte)
                {
                    byte rawValue = byte.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);
                    val = Formatter(rawValue) + GetUnit();
                    CurrentRawValue = rawValue.ToString();
                }

                // The first byte selects how the rest is read, so empty data throws
                // IndexOutOfRangeException here.
                if (DataType == EDataType.System)
                {
                    if (data[0] == 64)
                    {
                        //Device is in error state.
                        byte[] err = new byte[data.Length - 1];
                        // Reads the two bytes after the marker, so 40 01 2C gives hex "012C",
                        // which is 300. Data shorter than three bytes throws
                        // IndexOutOfRangeException.
                        err[0] = data[1];
                        err[1] = data[2];
                        short rawValue = short.Parse(BitConverter.ToString(err).Replace("-", string.Empty), NumberStyles.HexNumber);
                        val = Formatter(rawValue) + GetUnit();
                        CurrentRawValue = rawValue.ToString();
                    }
                    else if (data[0] == 128)
                    {
                        //Upload done, Devices restarting.
                        WFApplicationState.ParameterUpdateViaBus = true;
                        // Besides setting the shared flag, this returns the current UTC time as a
                        // file-time count, so each such read yields a new value.
                        val = DateTime.UtcNow.ToFileTimeUtc().ToString();
                        CurrentRawValue = DateTime.UtcNow.ToFileTimeUtc().ToString();
                    }
                    else
                    {
                        // Decodes the whole array, including the first byte, and trailing zero
                        // bytes remain as '\0' characters.
                        string rawValue = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
                        val = rawValue + GetUnit();
                        CurrentRawValue = rawValue.ToString();
                    }
                }

                // Only a byte of exactly 1 reads as "true"; 0 and every other value give "false".
                if (DataType == EDataType.Bool)
                {
                    byte rawValue = byte.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);
                    val = (rawValue == 1 ? "true" : "false");
                    CurrentRawValue = rawValue.ToString();
                }

                // The unit suffix is appended to text as well, so a String characteristic with a
                // Unit gets a space and the unit name.
                if (DataType == EDataType.String)
                {
                    string rawValue = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
                    val = rawValue + GetUnit();
                    CurrentRawValue = rawValue.ToString();
                }

                // A byte of 0 means ready; any other code goes through GetDeviceErrorDescription,
                // which falls back to "?".
                if (DataType == EDataType.ErrorState)
                {
                    byte rawValue = byte.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);
                    string strValue = string.Empty;
                    if (rawValue == 0)
                        strValue = LocalizedString.GetString("DeviceErrorStateReady");
                    else
                        strValue = GetDeviceErrorDescription(rawValue);
                    
                    val = strValue;
                    CurrentRawValue = rawValue.ToString();
                }

                // DeviceState and EnabledTrigger show the byte as a plain number, with no unit or
                // localization.
                if(DataType == EDataType.DeviceState)
                {
                    byte rawValue = byte.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);
                    val = rawValue.ToString();
                    CurrentRawValue = rawValue.ToString();
                }

                if (DataType == EDataType.EnabledTrigger)
                {
                    byte rawValue = byte.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);
                    val = rawValue.ToString();
                    CurrentRawValue = rawValue.ToString();
                }

                // Any non-zero byte counts as On.
                if (DataType == EDataType.CableBreak)
                {
                    byte rawValue = byte.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);

                    if (rawValue == 0)
                        val = LocalizedString.GetString("Off");
                    else
                        val = LocalizedString.GetString("On");
                    
                    CurrentRawValue = rawValue.ToString();
                }

                // Codes 0 to 6 map to localized signal names and 100 maps to "?". Any other code
                // leaves val null, while CurrentRawValue still records the byte.
                if (DataType == EDataType.SignalType)
                {
                    byte rawValue = byte.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);

                     switch (rawValue)
                     {
                        case 0:
                            val = LocalizedString.GetString("Voltage");
                            break;
                        case 1:
                            val = LocalizedString.GetString("Electricity");
                            break;
                        case 2:
                            val = LocalizedString.GetString("Digital");
                            break;
                        case 3:
                            val = LocalizedString.GetString("Frequency");
                            break;
                        case 4:
                            val = LocalizedString.GetString("PWM");
                            break;
                         case 5:
                             val = LocalizedString.GetString("Percentage");
                             break;
                        case 6:
                             val = LocalizedString.GetString("Bus");
                             break;
                         case 100:
                             val = "?";
                             break;
                     }
                     CurrentRawValue = rawValue.ToString();
                }

                // Only 1 and 2 are mapped; other bytes such as 0 give a null display value.
                if (DataType == EDataType.SolenoidType)
                {
                    byte rawValue = byte.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);
                     switch (rawValue)
                     {
                        case 1:
                            val = LocalizedString.GetString("ProportionalSolenoid");
                            break;
                        case 2:
                            val = LocalizedString.GetString("SwitchingSolenoid");
                            break;
                     }
                     CurrentRawValue = rawValue.ToString();
                }

                // The default here is the opposite of CableBreak: only 1 is On, and every other
                // byte is Off.
                if (DataType == EDataType.DitherEnable)
                {
                    byte rawValue = byte.Parse(BitConverter.ToString(data).Replace("-", string.Empty), NumberStyles.HexNumber);
                    if (rawValue == 1)
                        val = LocalizedString.GetString("On");
                    else
                        val = LocalizedString.GetString("Off");

                    CurrentRawValue = rawValue.ToString();
                }
            }

            // This is assigned even when data is null, which clears any earlier CurrentValue.
            CurrentValue = val;
            return val;
        }

        /// <summary>
        /// Turns plain value text without a unit back into bytes for writing. Null input, or a
        /// DataType without a branch here such as Bool, System or ErrorState, returns null.
        /// decimal.Parse and byte.Parse use the current culture and throw on malformed text.
        /// </summary>
        public byte[] SetValue(string value)
        {
            byte[] val = null;

            if (value != null)
            {
                if (IsEncrypted)
                    value = EncryptValue(value);

                if (DataType == EDataType.SignedInt32)
                {
                    // Applies the Exponent in reverse of GetValue, so "1.5" with Kilo becomes
                    // 1500.
                    decimal setValue = decimal.Parse(value);

                    if (Exponent == EExponent.Kilo)
                        setValue = setValue * 1000;
                    if (Exponent == EExponent.Mega)
                        setValue = setValue * 1000000;


                    // The cast truncates toward zero, so "1.0005" with Kilo gives 1000. A value
                    // outside the int range throws OverflowException.
                    val = BitConverter.GetBytes((int)setValue);

                    // The bytes always go out little-endian, since they are reversed only on a
                    // big-endian host; 1500 becomes DC 05 00 00.
                    if (!BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(val);
                    }
                }

                // Byte and the enum-like types below are written as one byte, so "2" becomes 02.
                // Negative values or values over 255 throw OverflowException.
                if (DataType == EDataType.Byte)
                    val = new byte[] { byte.Parse(value) };

                if (DataType == EDataType.String)
                    val = System.Text.Encoding.UTF8.GetBytes(value);

                if (DataType == EDataType.CableBreak)
                    val = new byte[] { byte.Parse(value) };

                if (DataType == EDataType.SignalType)
                    val = new byte[] { byte.Parse(value) };

                if (DataType == EDataType.SolenoidType)
                    val = new byte[] { byte.Parse(value) };

                if (DataType == EDataType.DitherEnable)
                    val = new byte[] { byte.Parse(value) };
            }

            return val;
        }

    
        /// <summary>
        /// Voltage, Seconds and Percent get one decimal, while Celsius, Ampere, MilliAmpere, Hertz
        /// and MilliSeconds get none. Both of these use the invariant culture, so the separator is
        /// a dot. Any other unit uses value.ToString() in the current culture at full scale.
        /// Math.Round rounds halves to even, so 12.345 V shows "12.3", 2.5 Hz shows "2" and 0.25 V
        /// shows "0.2".
        /// </summary>
        private string Formatter(decimal value)
        {
            int precision = -1;
            switch (Unit)
            {
                case EUnit.Voltage:
                case EUnit.Seconds:
                case EUnit.Percent:
                    precision = 1;
                    value = Math.Round(value, 1);
                    break;
                case EUnit.Celsius:
                case EUnit.Ampere:
                case EUnit.MilliAmpere:
                case EUnit.Hertz:
                case EUnit.MilliSeconds:
                    precision = 0;
                    value = Math.Round(value, 0);
                    break;
                case EUnit.Nothing:
                    break;
            }

            switch (precision)
            {
                case 0:
                    // The value was already rounded to a whole number, so the cast drops no
                    // fraction.
                    return ((int)value).ToString("D", System.Globalization.CultureInfo.InvariantCulture);
                case 1:
                    return value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                case 2:
                    return value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                case 3:
                    return value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
        
        /// <summary>
        /// Returns a leading space plus the localized unit name, so callers can append it directly.
        /// Nothing, and any unit not listed here, give an empty string with no stray space.
        /// </summary>
        private string GetUnit()
        {
            string TmpSpace = " ";   
            switch (Unit)
            {
                case EUnit.Address:
                    return TmpSpace + LocalizedString.GetString("UnitAddress");
                case EUnit.Ampere:
                    return TmpSpace + LocalizedString.GetString("UnitAmpere");
                case EUnit.Baud:
                    return TmpSpace + LocalizedString.GetString("UnitBaud");
                case EUnit.Celsius:
                    return TmpSpace + LocalizedString.GetString("UnitCelsius");
                case EUnit.Hertz:
                    return TmpSpace + LocalizedString.GetString("UnitHertz");
                case EUnit.MilliAmpere:
                    return TmpSpace + LocalizedString.GetString("UnitMilliAmpere");
                case EUnit.Percent:
                    return TmpSpace + LocalizedString.GetString("UnitPercent");
                case EUnit.Seconds:
                    return TmpSpace + LocalizedString.GetString("UnitSeconds");
                case EUnit.MilliSeconds:
                    return TmpSpace + LocalizedString.GetString("UnitMilliSeconds");
                case EUnit.Voltage:
                    return TmpSpace + LocalizedString.GetString("UnitVoltage");
                case EUnit.Nothing:
                    return string.Empty;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The culture check uses CultureInfo.CurrentCulture, not AppResources.Culture. Under
        /// en-US, a Celsius value of 25 gets "  /  77 °F" appended. The Fahrenheit figure goes
        /// through Formatter with Unit still Celsius, so it is rounded to a whole number.
        /// </summary>
        private string GetLocalizedValue(decimal value)
        {
            if(this.Unit == EUnit.Celsius && System.Globalization.CultureInfo.CurrentCulture.Equals(new CultureInfo("en-US")))
            {                
                return Formatter(value) + GetUnit() + "  /  " + Formatter((decimal)((decimal.ToDouble(value) * 1.8) + 32)) + " °F";
            }

            return Formatter(value) + GetUnit();
        }

        /// <summary>
        /// Each resource key is "PD3DeviceError" followed by the code plus 100, so code 12 reads
        /// PD3DeviceError112. Codes 3, 5 to 7, 9 and 25, and any code not listed, keep "?".
        /// </summary>
        private string GetDeviceErrorDescription(int errorCode)
        {
            string strValue = "?";
            switch (errorCode)
            {
                case 1:
                    strValue = LocalizedString.GetString("PD3DeviceError101");
                    break;
                case 2:
                    strValue = LocalizedString.GetString("PD3DeviceError102");
                    break;
                case 3:
                    break;
                case 4:
                    strValue = LocalizedString.GetString("PD3DeviceError104");
                    break;
                case 5:
                    break;
                case 6:
                    break;
                case 7:
                    break;
                case 8:
                    strValue = LocalizedString.GetString("PD3DeviceError108");
                    break;
                case 9:
                    break;
                case 10:
                    strValue = LocalizedString.GetString("PD3DeviceError110");
                    break;
                case 11:
                    strValue = LocalizedString.GetString("PD3DeviceError111");
                    break;
                case 12:
                    strValue = LocalizedString.GetString("PD3DeviceError112");
                    break;
                case 13:
                    strValue = LocalizedString.GetString("PD3DeviceError113");
                    break;
                case 14:
                    strValue = LocalizedString.GetString("PD3DeviceError114");
                    break;
                case 15:
                    strValue = LocalizedString.GetString("PD3DeviceError115");
                    break;
                case 23:
                    strValue = LocalizedString.GetString("PD3DeviceError123");
                    break;
                case 24:
                    strValue = LocalizedString.GetString("PD3DeviceError124");
                    break;
                case 25:
                    break;
                case 26:
                    strValue = LocalizedString.GetString("PD3DeviceError126");
                    break;
                case 30:
                    strValue = LocalizedString.GetString("PD3DeviceError130");
                    break;
            }
            return strValue;
        }

        private string EncryptValue(string value)
        {
            return null;
        }

        private byte[] DecryptValue(byte[] data)
        {
            return null;
        }
        
        /// <summary>
        /// These default bounds are used only when HasMinMaxValue is set and MinValue is null.
        /// Units not listed, including Celsius and Ampere, fall to 0.
        /// </summary>
        private int GetMinValueByUnit()
        {
            switch (this.Unit)
            {
                case EUnit.Hertz:			
                    return 5; 
                case EUnit.MilliAmpere:					
                    return 0;
                case EUnit.Percent:						
                    return 0;
                case EUnit.Seconds:						
                    return 0;
                case EUnit.MilliSeconds:						
                    return 0;
                case EUnit.Voltage:						
                    return -10;
                default:									
                    return 0;
            }
        }
        
        /// <summary>
        /// An unlisted unit also yields 0 here, so such a characteristic without explicit bounds
        /// shows the same minimum and maximum.
        /// </summary>
        private int GetMaxValueByUnit()
        {
            switch (this.Unit)
            {
                case EUnit.Hertz:                        
                    return 500;
                case EUnit.MilliAmpere:                
                    return 20;
                case EUnit.Percent:                    
                    return 100;
                case EUnit.Seconds:                    
                    return 500;
                case EUnit.MilliSeconds:                    
                    return 2000;
                case EUnit.Voltage:                    
                    return 10;
                default:                                    
                    return 0;
            }
        }
    }   
}
