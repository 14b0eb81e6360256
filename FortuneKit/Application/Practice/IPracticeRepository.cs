/*
 * The port through which the practice use cases reach the appointment store.
 */
namespace FortuneKit.Application.Practice;

/// <summary>予約の保存先。</summary>
public interface IPracticeRepository
{
    Task InitializeAsync(CancellationToken ct);
    Task InsertAsync(AppointmentDto appointment, CancellationToken ct);
    /// <summary>Latest scheduled time first.</summary>
    Task<IReadOnlyList<AppointmentDto>> ListAsync(int limit, CancellationToken ct);
    /// <summary>Count and fee total of the appointments scheduled in [from, until); null leaves that side open.</summary>
    Task<(int Count, long Revenue)> SumAsync(DateTimeOffset? from, DateTimeOffset? until, CancellationToken ct);
}
