// Stands in for the constants file the repository does not have (Constants/constants.json next to the
// ElmeVio.APIServices assembly). Our own tool: it writes OUR made-up values for this machine (values.json)
// in the format ConstantsHelper reads, each value AES-CBC encrypted and base64, with key and IV from
// PBKDF2-SHA256 (5000 iterations, the salt string as password and salt); entry "s" is the salt, itself
// encrypted with the salt "        ". Usage: ConstantsWriter <values.json> <output constants.json> [key=value]...
// (each key=value replaces that value, e.g. the tests' own stand-in address).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(args[0]), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })!;
foreach (var pair in args[2..])
    values[pair[..pair.IndexOf('=')]] = pair[(pair.IndexOf('=') + 1)..];
var encrypted = values.ToDictionary(v => v.Key, v => Encrypt(v.Value, v.Key == "s" ? "        " : values["s"]));
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
File.WriteAllText(args[1], JsonSerializer.Serialize(encrypted, new JsonSerializerOptions { WriteIndented = true }));

static string Encrypt(string plain, string salt)
{
    var saltBytes = Encoding.UTF8.GetBytes(salt);
    var keyAndIv = Rfc2898DeriveBytes.Pbkdf2(saltBytes, saltBytes, 5000, HashAlgorithmName.SHA256, 48);
    using var aes = Aes.Create();
    aes.Key = keyAndIv[..32];
    return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), keyAndIv[32..]));
}
