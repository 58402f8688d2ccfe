namespace CoveredTrader
{
    /// <summary>
    /// 每日結束時間已過 (非自動流程) 的旗標。
    /// </summary>
    static class CaptureCsv
    {
        public static bool COver5sec;
    }
}
