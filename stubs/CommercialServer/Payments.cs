// Stand-in for the payment service of the program's own server. It lists packages, quotes monthly
// packages and creates orders, but takes no money: every order stays unpaid until it expires, and
// a "claimed paid" notice is only recorded. Orders live in memory.
using System.Collections.Concurrent;

namespace CommercialServer;

internal sealed record Package(long Id, string Name, long DurationSeconds, long ListPriceFen, string Kind,
    string? Tier, int ValidityDays, long ReferencePriceFen);

internal sealed record Order(string OrderId, long AccountId, string Route, string PaymentMethod, Package Package,
    long ExpectedAmountFen, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt)
{
    public string Status => DateTimeOffset.UtcNow >= ExpiresAt ? "expired" : "pending";
}

internal sealed class Payments
{
    private static readonly TimeSpan OrderLifetime = TimeSpan.FromMinutes(15);

    public static readonly Package[] Catalogue =
    [
        new(1, "10 小时包", 10 * 3600, 3000, "hours", null, 0, 0),
        new(2, "30 小时包", 30 * 3600, 8000, "hours", null, 0, 9000),
        new(3, "标准月包", 60 * 3600, 9900, "monthly", "standard", 30, 12900),
    ];

    private readonly ConcurrentDictionary<string, Order> orders = new();
    private readonly ConcurrentDictionary<string, long> quotes = new();

    /// <summary>The manual QR route sells the hour packages; one QR code each is on hand.</summary>
    public static object[] ManualProducts() => Catalogue.Where(package => package.Kind == "hours")
        .Select(package => (object)new { id = package.Id, name = package.Name, durationSeconds = package.DurationSeconds,
            listPriceCents = package.ListPriceFen, availableQrCount = 1 }).ToArray();

    public static object[] OnlineProducts() => Catalogue.Select(package => (object)new
    {
        id = package.Id, name = package.Name, durationSeconds = package.DurationSeconds, listPriceFen = package.ListPriceFen,
        kind = package.Kind, tier = package.Tier, validityDays = package.ValidityDays, referencePriceFen = package.ReferencePriceFen
    }).ToArray();

    public object? Quote(long accountId, long packageId)
    {
        if (Catalogue.FirstOrDefault(package => package.Id == packageId && package.Kind == "monthly") is not { } package)
            return null;
        string id = Guid.NewGuid().ToString("N");
        quotes[id] = accountId;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return new
        {
            id, packageId, name = package.Name, tier = package.Tier, grantedSeconds = package.DurationSeconds,
            validityDays = package.ValidityDays, intent = "new", priceCents = package.ListPriceFen, creditCents = 0L,
            payableCents = package.ListPriceFen, replacesId = (long?)null, effectiveAt = now,
            expiresAt = now.AddDays(package.ValidityDays), snapshotEntitlementId = (long?)null
        };
    }

    /// <summary>A monthly package is ordered only with a quote this account was given.</summary>
    public Order? Create(long accountId, long packageId, string route, string paymentMethod, string? quoteId = null)
    {
        if (Catalogue.FirstOrDefault(package => package.Id == packageId) is not { } package) return null;
        if (package.Kind == "monthly" && (quoteId is null || !quotes.TryRemove(quoteId, out long quotedFor) || quotedFor != accountId))
            return null;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var order = new Order(Guid.NewGuid().ToString("N"), accountId, route, paymentMethod, package,
            package.ListPriceFen, now, now + OrderLifetime);
        orders[order.OrderId] = order;
        Console.WriteLine($"[payment] order {order.OrderId} for account {accountId}: {package.Name}, {route}/{paymentMethod}, unpaid");
        return order;
    }

    public Order? Find(long accountId, string orderId, string route) =>
        orders.TryGetValue(orderId, out Order? order) && order.AccountId == accountId && order.Route == route ? order : null;

    public Order? PendingMonthly(long accountId) => orders.Values
        .Where(order => order.AccountId == accountId && order.Package.Kind == "monthly" && order.Status == "pending")
        .MaxBy(order => order.CreatedAt);

    public static object Manual(Order order) => new
    {
        orderId = order.OrderId, paymentMethod = order.PaymentMethod, packageName = order.Package.Name,
        durationSeconds = order.Package.DurationSeconds, listPriceFen = order.Package.ListPriceFen,
        expectedAmountFen = order.ExpectedAmountFen, status = order.Status, createdAt = order.CreatedAt,
        expiresAt = order.ExpiresAt, paidAt = (DateTimeOffset?)null, qrImagePath = ""
    };

    /// <summary>No payment QR code is issued, so the client shows the order without one.</summary>
    public static object Online(Order order) => new
    {
        orderId = order.OrderId, paymentMethod = order.PaymentMethod, packageName = order.Package.Name,
        durationSeconds = order.Package.DurationSeconds, listPriceFen = order.Package.ListPriceFen,
        expectedAmountFen = order.ExpectedAmountFen, status = order.Status, createdAt = order.CreatedAt,
        expiresAt = order.ExpiresAt, paidAt = (DateTimeOffset?)null, qrCodeUrl = "", error = "",
        packageId = order.Package.Id, kind = order.Package.Kind, validityDays = order.Package.ValidityDays
    };
}
