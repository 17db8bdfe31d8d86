/*
 * Keeps the latest valid product catalog on disk as one JSON snapshot. StoreAsync writes a
 * version-1 snapshot only when every product passes the product check. Load returns what it reads
 * only when the schema, timestamp and every product are valid, and null otherwise.
 */
namespace LiveCaptionsTranslator.commercial;

/// <summary>最近一份有效套餐目录。</summary>
public sealed class CommercialPaymentProductCache {
    private readonly string path;

    public CommercialPaymentProductCache(string? rootDirectory = null) {
        string root = rootDirectory ?? utils.EchoAppData.PathFor("commercial-payment");
        // The root is made absolute before the directory is created, so a relative argument
        // resolves once against the current directory.
        root = Path.GetFullPath(root);
        Directory.CreateDirectory(root);
        path = Path.Combine(root, "jianpay-products.json");
    }

    public CommercialPaymentProductSnapshot? Load() {
        var snapshot = CommercialCacheFile.Read<CommercialPaymentProductSnapshot>(path);
        return IsValid(snapshot) ? snapshot : null;
    }

    public async Task StoreAsync(IEnumerable<JianPayProductReply> products, DateTimeOffset savedAt,
        CancellationToken cancellationToken = default) {
        var values = products.ToArray();
        // One bad product rejects the whole catalog before any write, so the previous file stays
        // as it was.
        if (!values.All(IsValid)) throw new InvalidDataException("套餐目录不完整，保留上一份有效缓存。");
        var snapshot = new CommercialPaymentProductSnapshot(1, savedAt, values);
        await CommercialCacheFile.WriteAsync(path, snapshot, cancellationToken);
    }

    internal static bool IsValid(CommercialPaymentProductSnapshot? snapshot) => snapshot is {
        SchemaVersion: 1, Products: { } products
    } && snapshot.SavedAt != default && products.All(IsValid);

    /// <summary>
    /// For example, a product with a positive Id and duration but ListPriceFen 0 fails, and so does
    /// a blank name.
    /// </summary>
    private static bool IsValid(JianPayProductReply? product) => product is {
        Id: > 0, DurationSeconds: > 0, ListPriceFen: > 0
    } && !string.IsNullOrWhiteSpace(product.Name);
}
