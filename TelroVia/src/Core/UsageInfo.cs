namespace TelroVia.Core;

/// <summary>میزان مصرف ترافیک امروز و این ماه، با دریافت (Rx) و ارسال (Tx) ماه.</summary>
public sealed record UsageInfo(long Today, long Month, long MonthRx, long MonthTx);
