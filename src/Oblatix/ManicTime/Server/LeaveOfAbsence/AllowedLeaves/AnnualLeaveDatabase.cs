using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>The leave a user is allowed in a year.</summary>
public class AnnualLeave : IStoredRecord
{
    public int Id { get; set; }
    public ServerUser User { get; set; } = null!;
    public int Year { get; set; }
    public double Days { get; set; }
}

public class AnnualLeaveDatabase(JsonStore store) : RecordDatabase<AnnualLeave>(store, "AnnualLeaves");
