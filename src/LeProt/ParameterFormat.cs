namespace ObbeNia.LeProt
{
    /// <summary>
    /// Display format of a parameter, the Format byte below LeProtParameterInfo.DefaultTogglesIndex.
    /// FormN formats divide the raw value by N; the text formats lie below 45.
    /// </summary>
    public enum ParameterFormat : byte
    {
        FormNone = 0,
        FormBoolean = 1,
        FormBinary = 2,
        FormHex = 3,
        FormHex2 = 4,
        FormHex4 = 5,
        FormHex6 = 6,
        FormHex8 = 7,
        FormHex10 = 8,
        FormHex12 = 9,
        Form00 = 10,
        Form000 = 11,
        Form0000 = 12,
        Form1 = 13,
        Form10 = 14,
        Form100 = 15,
        Form1000 = 16,
        Form10000 = 17,
        Form100000 = 18,
        Form1000000 = 19,
        Form24 = 20,
        Form60 = 21,
        Form1440 = 22,
        Form3600 = 23,
        Form86400 = 24,
        FormMS = 25,
        FormText = 26,
        FormText2 = 27,
        FormTimeDos = 28,
        FormDateDos = 29,
        FormIp = 30,
        FormAlarm = 31,
        FormTimeHHMM = 32,
        FormTimeHHMMSS = 33,
        FormDateDDMMYY = 34,
        FormDateDDMMYYYY = 35,
        FormDateTimeS = 36,
        FormUTF8 = 43
    }
}
