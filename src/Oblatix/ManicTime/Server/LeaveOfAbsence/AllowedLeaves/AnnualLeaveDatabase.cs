using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>The leave a user is allowed in a year.</summary>
public class AnnualLeave
{
    public int Id { get; set; }
    public ServerUser User { get; set; } = null!;
    public int Year { get; set; }
    public double Days { get; set; }
}

public class AnnualLeaveDatabase(JsonStore store)
{
    private const string Table = "AnnualLeaves";

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(store.GetAll<AnnualLeave>(Table).ToArray());

    public Task SaveAsync(AnnualLeave annualLeave, CancellationToken cancellationToken)
    {
        store.Insert(Table, id => { annualLeave.Id = id; return annualLeave; });
        return Task.CompletedTask;
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        store.Delete(Table, id.ToString());
        return Task.CompletedTask;
    }
}
