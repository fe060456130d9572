using System;

namespace Infrastructure.Common.Models
{
    public class SdlUserModel
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public bool IsActive { get; set; }
    }

    public class TimeAndAttendanceModel
    {
        public int ID { get; set; }
        public int UserID { get; set; }
        public DateTime? ClockIn { get; set; }
        public DateTime? ClockOut { get; set; }
    }
}

namespace Infrastructure.Common.Structs
{
    /// <summary>
    /// One clock in/out record with the name of its user, as the attendance history lists it.
    /// </summary>
    public struct TimeAndAttendanceHistoryData
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public DateTime? ClockIn { get; set; }
        public DateTime? ClockOut { get; set; }
    }
}
