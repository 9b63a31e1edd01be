/*
 * Checks a signed update manifest and builds the replay ledger that the next check compares
 * against. Verify bounds the envelope size and parses the outer JSON, which must hold exactly
 * keyId, payload and signature. It then checks an ECDSA P-256 SHA-256 signature over the domain
 * prefix plus the decoded payload, and only after that parses the payload's twelve fixed fields.
 * Those fields are checked against the profile, the clock, the installed version and the previous
 * ledger. Each rejection throws UpdateFailure with a code, and listed parsing or crypto exceptions
 * become MANIFEST_INVALID. NextLedger turns a verified manifest into the next ledger.
 */
using System.Buffers.Text; using System.Globalization; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace Selsarex.Messenger.Updates;
public static class ManifestVerifier
{ public const int MaximumManifestBytes=16384; private static readonly byte[] Domain=Encoding.UTF8.GetBytes("SELSAREX_UPDATE_MANIFEST_V1\n"); private static readonly TimeSpan Skew=TimeSpan.FromMinutes(5); private static readonly TimeSpan MaximumValidity=TimeSpan.FromDays(30);
 /// <summary>
 /// Each of the three parts must be 0 or one to five digits with no leading zero, and must be at
 /// most 65535. So "1.20.3" passes, while "01.2.3", "1.2" and "99999.0.0" fail.
 /// </summary>
 public static bool ValidVersion(string value)=>value!=null&&Regex.IsMatch(value,@"\A(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\z")&&Version.TryParse(value,out Version v)&&v.Major<=65535&&v.Minor<=65535&&v.Build<=65535;
 private static void Require(bool value,string code){if(!value)throw new UpdateFailure(code);}
 /// <summary>
 /// Every property name must be unique and listed in fields, and the count check then forces every
 /// listed field to be present. The root is cloned because the document is disposed on return.
 /// </summary>
 private static JsonElement Object(byte[] bytes,string[] fields)
 {using JsonDocument document=JsonDocument.Parse(bytes,new JsonDocumentOptions{AllowTrailingCommas=false,CommentHandling=JsonCommentHandling.Disallow,MaxDepth=3});JsonElement root=document.RootElement;Require(root.ValueKind==JsonValueKind.Object,"MANIFEST_OBJECT_REQUIRED");HashSet<string> seen=new(StringComparer.Ordinal);foreach(JsonProperty p in root.EnumerateObject())Require(seen.Add(p.Name)&&Array.IndexOf(fields,p.Name)>=0,"MANIFEST_DUPLICATE_OR_UNKNOWN_FIELD");Require(seen.Count==fields.Length,"MANIFEST_FIELDS_MISSING");return root.Clone();}
 /// <summary>
 /// The maximum counts UTF-16 characters, not bytes.
 /// </summary>
 private static string Text(JsonElement item,string name,int maximum=256){JsonElement value=item.GetProperty(name);Require(value.ValueKind==JsonValueKind.String,"MANIFEST_FIELD_TYPE");string text=value.GetString()!;Require(text.Length<=maximum,"MANIFEST_FIELD_TOO_LONG");return text;}
 /// <summary>
 /// TryGetInt64 rejects fractions and values outside Int64, so GetInt64 below cannot throw.
 /// </summary>
 private static long Integer(JsonElement item,string name){JsonElement value=item.GetProperty(name);Require(value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out _),"MANIFEST_FIELD_TYPE");return value.GetInt64();}
 /// <summary>
 /// Only whole-second UTC with a literal Z is accepted, with no fractions or offsets.
 /// </summary>
 private static DateTimeOffset Timestamp(JsonElement item,string name){Require(DateTimeOffset.TryParseExact(Text(item,name,20),"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out DateTimeOffset value),"MANIFEST_TIME_INVALID");return value;}
 /// <summary>
 /// Produces unpadded URL-safe output, so two zero bytes give "AAA" instead of "AAA=".
 /// </summary>
 public static string Base64Url(ReadOnlySpan<byte> bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
 /// <summary>
 /// Padding is restored to a multiple of four, so a 3-character input gets one '='. A length of 1
 /// mod 4 gets three pads and fails as FormatException. The re-encode comparison rejects any input
 /// that differs from the canonical encoding of its bytes.
 /// </summary>
 private static byte[] Decode(string value,int maximum){Require(value.Length>0&&value.Length<=maximum*2&&Regex.IsMatch(value,@"\A[A-Za-z0-9_-]+\z"),"MANIFEST_BASE64_INVALID");byte[] bytes;try{bytes=Convert.FromBase64String(value.Replace('-','+').Replace('_','/')+new string('=',(4-value.Length%4)%4));}catch(FormatException){throw new UpdateFailure("MANIFEST_BASE64_INVALID");}Require(bytes.Length<=maximum&&Base64Url(bytes)==value,"MANIFEST_BASE64_INVALID");return bytes;}
 /// <summary>
 /// The signature covers this prefix plus the payload, so a signature over the bare payload or
 /// another prefix does not verify here.
 /// </summary>
 public static byte[] SigningBytes(ReadOnlySpan<byte> payload){byte[] bytes=new byte[Domain.Length+payload.Length];Domain.CopyTo(bytes,0);payload.CopyTo(bytes.AsSpan(Domain.Length));return bytes;}
 /// <summary>
 /// The key must consume the whole SPKI and be P-256. The signature must be exactly 64 bytes in
 /// fixed r||s form and is checked before any payload field is read.
 /// </summary>
 public static VerifiedManifest Verify(byte[] envelope,UpdateProfile profile,UpdateLedger? previous,DateTimeOffset now)
 {profile.Validate();Require(!string.IsNullOrWhiteSpace(profile.PublicKeySpkiBase64),"UPDATE_TRUST_NOT_CONFIGURED");int length=envelope.Length;Require(length>0&&length<=MaximumManifestBytes,"MANIFEST_SIZE_INVALID");try{JsonElement root=Object(envelope,["keyId","payload","signature"]);Require(Text(root,"keyId",256)==profile.KeyId,"MANIFEST_KEY_UNKNOWN");byte[] payload=Decode(Text(root,"payload",12000),8192);byte[] signature=Decode(Text(root,"signature",128),64);Require(signature.Length==64,"MANIFEST_SIGNATURE_INVALID");using ECDsa ecdsa=ECDsa.Create();byte[] key=Convert.FromBase64String(profile.PublicKeySpkiBase64);ecdsa.ImportSubjectPublicKeyInfo(key,out int read);Require(read==key.Length&&ecdsa.ExportParameters(false).Curve.Oid.Value==ECCurve.NamedCurves.nistP256.Oid.Value,"MANIFEST_PIN_INVALID");Require(ecdsa.VerifyData(SigningBytes(payload),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation),"MANIFEST_SIGNATURE_INVALID");
 // Schema must be 1 and product, platform and channel must match the profile exactly.
 JsonElement item=Object(payload,["schema","product","platform","channel","version","versionCode","sequence","issuedAtUtc","expiresAtUtc","url","size","sha256"]);long schema=Integer(item,"schema");string product=Text(item,"product"),platform=Text(item,"platform"),channel=Text(item,"channel"),version=Text(item,"version");Require(schema==1&&product==profile.Product&&platform==profile.Platform&&channel==profile.Channel,"MANIFEST_CONTEXT_MISMATCH");long code=Integer(item,"versionCode"),sequence=Integer(item,"sequence"),size=Integer(item,"size");string sha=Text(item,"sha256",64);
 // The sequence cap is the largest integer a double holds exactly. The time window allows 5
 // minutes of clock skew, so at 12:00 an issue time of 12:04 passes and 12:06 fails. A repeated
 // sequence must carry the identical payload hash, and a repeated version code the identical
 // artifact hash.
 Require(ValidVersion(version)&&code>0&&code<=2100000000&&sequence>0&&sequence<=9007199254740991,"MANIFEST_VERSION_INVALID");Require(size>0&&size<=profile.MaximumArtifactBytes&&Regex.IsMatch(sha,@"\A[0-9a-f]{64}\z"),"MANIFEST_ARTIFACT_INVALID");string url=Text(item,"url",512);Uri artifact=profile.ArtifactUri(code);Require(url==artifact.AbsoluteUri,"MANIFEST_URL_FORBIDDEN");DateTimeOffset issued=Timestamp(item,"issuedAtUtc"),expires=Timestamp(item,"expiresAtUtc");Require(expires>issued&&expires-issued<=MaximumValidity&&issued<=now+Skew&&expires>now,"MANIFEST_TIME_INVALID");Require(code>=profile.InstalledVersionCode&&Version.Parse(version)>=Version.Parse(profile.InstalledVersion),"UPDATE_ROLLBACK_FORBIDDEN");if(code==profile.InstalledVersionCode)Require(version==profile.InstalledVersion,"MANIFEST_INSTALLED_VERSION_MISMATCH");string payloadSha=Convert.ToHexStringLower(SHA256.HashData(payload));if(previous!=null){Require(previous.HighestSequence>0&&previous.HighestVersionCode>0&&Regex.IsMatch(previous.PayloadSha256,@"\A[0-9a-f]{64}\z")&&Regex.IsMatch(previous.ArtifactSha256,@"\A[0-9a-f]{64}\z"),"UPDATE_LEDGER_INVALID");Require(now+Skew>=previous.LastCheckedAtUtc,"UPDATE_CLOCK_ROLLBACK");Require(sequence>=previous.HighestSequence&&code>=previous.HighestVersionCode&&issued+Skew>=previous.HighestIssuedAtUtc,"UPDATE_ROLLBACK_FORBIDDEN");if(sequence==previous.HighestSequence)Require(payloadSha==previous.PayloadSha256,"UPDATE_SEQUENCE_REUSED");if(code==previous.HighestVersionCode)Require(sha==previous.ArtifactSha256,"UPDATE_VERSION_REUSED");}
 // The artifact is the profile-derived URI, which the url field was required to equal exactly.
 return new VerifiedManifest(new UpdateManifest(1,product,platform,channel,version,code,sequence,issued,expires,artifact,size,sha),payloadSha,envelope);
 }catch(UpdateFailure){throw;}catch(Exception exception) when(exception is JsonException or FormatException or CryptographicException or ArgumentException or InvalidOperationException or OverflowException){throw new UpdateFailure("MANIFEST_INVALID");}
 }
 /// <summary>
 /// The last-checked time never moves backward: if the previous ledger says 12:10 and now is 12:05,
 /// 12:10 is kept.
 /// </summary>
 public static UpdateLedger NextLedger(VerifiedManifest value,UpdateLedger? previous,DateTimeOffset now)=>new(value.Manifest.Sequence,value.Manifest.VersionCode,value.PayloadSha256,value.Manifest.Sha256,value.Manifest.IssuedAtUtc,previous!=null&&previous.LastCheckedAtUtc>now?previous.LastCheckedAtUtc:now);
}
