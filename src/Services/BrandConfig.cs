/*
 * Reads brand settings from the embedded brand.json resource into an immutable BrandConfig. Load
 * throws InvalidOperationException when the resource is missing, its content deserializes to null,
 * or apiBaseUrl is blank.
 */
using System.Reflection;
using System.Text.Json;

namespace PrineVex.Services;

// تنظیمات ایزولهٔ برند: نام مشتری و آدرس پایهٔ API.
// مقادیر از فایل brand.json (Embedded Resource) خوانده می‌شوند.
public sealed class BrandConfig
{
    private const string ResourceName = "PrineVex.brand.json";

    public string CustomerName { get; private init; } = "default";
    public string ApiBaseUrl { get; private init; } = "";

    /// <summary>HTTP غیر-امن مجاز است (فقط محیط تست/staging).</summary>
    public bool AllowInsecureHttp { get; private init; }

    public static BrandConfig Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"منبع {ResourceName} پیدا نشد. احتمالاً brand.json مشتری در بیلد جاسازی نشده است.");

        // A JSON document that is just the literal null deserializes to null, which this check
        // catches.
        var data = JsonSerializer.Deserialize<BrandPayload>(stream, JsonOptions.Default)
            ?? throw new InvalidOperationException($"محتوای {ResourceName} قابل خواندن نیست.");

        if (string.IsNullOrWhiteSpace(data.ApiBaseUrl))
            throw new InvalidOperationException("apiBaseUrl در brand.json تعیین نشده است.");

        // The URL always ends in exactly one slash, so host/api and host/api// both become
        // host/api/. A missing customerName falls back to "default".
        return new BrandConfig
        {
            CustomerName = data.CustomerName ?? "default",
            ApiBaseUrl = data.ApiBaseUrl.TrimEnd('/') + "/",
            AllowInsecureHttp = data.AllowInsecureHttp
        };
    }

    private sealed class BrandPayload
    {
        public string? CustomerName { get; set; }
        public string? ApiBaseUrl { get; set; }
        public bool AllowInsecureHttp { get; set; }
    }
}

internal static class JsonOptions
{
    /// <summary>
    /// Case-insensitive matching lets camelCase keys such as apiBaseUrl bind to the PascalCase
    /// properties.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
