/*
 * The port through which the customer use cases reach the customer and reading-session store.
 */
namespace FortuneKit.Application.Customers;

/// <summary>顧客と鑑定履歴の保存先。</summary>
public interface ICustomerRepository
{
    Task InitializeAsync(CancellationToken ct);
    Task<IReadOnlyList<CustomerSummaryDto>> SearchAsync(CustomerSearchQuery query, CancellationToken ct);
    Task<CustomerSummaryDto> CreateAsync(CreateCustomerRequest request, CancellationToken ct);
    /// <summary>Returns false when no customer has that id.</summary>
    Task<bool> UpdateAsync(string customerId, CreateCustomerRequest customer, CancellationToken ct);
    /// <summary>Removes the customer together with their reading sessions.</summary>
    Task DeleteAsync(string customerId, CancellationToken ct);
    Task<ReadingSessionDto> CreateSessionAsync(CreateReadingSessionRequest request, CancellationToken ct);
    /// <summary>Newest first.</summary>
    Task<IReadOnlyList<ReadingSessionDto>> ListSessionsAsync(string customerId, int limit, CancellationToken ct);
}
