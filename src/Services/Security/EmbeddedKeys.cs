/*
 * Holds a public key built into the program as a PEM text constant.
 */
namespace RenbeNia.Services.Security;

internal static class EmbeddedKeys
{
    /// <summary>
    /// The PEM text starts with a newline and ends every line with one. It is joined from string
    /// literals only, so the whole value stays a compile-time constant.
    /// </summary>
    public const string PublicKeyPem = "\n-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA6ZIvyrcM46h8vO53aIXW\n" +
        "UGIsvwR6tX6GAkCConHv7g4KIhzG/r396Mk+DCB6FqrtAb4EDdj69M2xRySTFuPj\n" +
        "LUubaXPtUEVamvzTmGXnB30imXaFx3wvFYct7VFKPz4BF0RljdeqwzWWPEhMrVq4\n" +
        "ApHYR3KhIElyRr9u7fhB16xZNn4hDuus0u7xBZhfHySnuGaEgwlDW6bH1DXZpyM8\n" +
        "eYsCbijLHfWKNWracjh06h20UME5k8Do1EOju7kWDtEcoBPu6q7fdG3LE5NcooOT\n" +
        "6Tfi9EZXfrCIYDjUEgwxwi3BQenigRh2NC8IzcduvAv3n+Bu8YVlRJ0LZlGHajUm\n" +
        "XQIDAQAB\n" +
        "-----END PUBLIC KEY-----\n";
}
