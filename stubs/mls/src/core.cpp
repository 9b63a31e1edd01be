// Stands in for the native MLS engine `selsarex_mls_core` (ABI 1) that Selsarex.Messenger.Crypto's MlsNativeClient loads through P/Invoke.
// Not MLS: groups of at most two members whose epoch secret travels in a welcome sealed to the key package's
// X25519 key, AES-256-GCM for messages and commits, Ed25519 signatures, HKDF-SHA256 key schedule (OpenSSL 3).
// The whole state of a handle is exported and imported as one snapshot.
#include <openssl/core_names.h>
#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/kdf.h>
#include <openssl/rand.h>

#include <cctype>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <map>
#include <memory>
#include <mutex>
#include <new>
#include <string>
#include <vector>

#include "json.hpp"

namespace {

enum : int32_t
{
    Ok = 0, InvalidInput = 1, UnknownHandle = 2, InvalidMessage = 3, IdentityMismatch = 4, InvalidSnapshot = 5,
    LimitExceeded = 6, SdkError = 7, Panic = 8, UnknownGroup = 10, InvalidBuffer = 11
};

constexpr size_t MaxJson = 3u << 20, MaxWire = 2u << 20, MaxPlaintext = 1u << 20, MaxSnapshot = 16u << 20;
constexpr size_t MaxPending = 64, MaxGroups = 256, MaxMembers = 2;

struct Fail { int32_t code; };
[[noreturn]] void fail(int32_t code) { throw Fail{code}; }
void require(bool ok, int32_t code) { if (!ok) fail(code); }

using Bytes = std::vector<uint8_t>;

// Bytes that hold key material or plaintext and are wiped when released.
struct Secret : Bytes
{
    using Bytes::Bytes;
    Secret(const Bytes& b) : Bytes(b) {}
    Secret(const Secret&) = default;
    Secret& operator=(const Secret&) = default;
    ~Secret() { if (!empty()) OPENSSL_cleanse(data(), size()); }
};

Bytes text(const char* s) { return Bytes(s, s + strlen(s)); }

struct Writer
{
    Secret b;
    Writer& raw(const Bytes& x) { b.insert(b.end(), x.begin(), x.end()); return *this; }
    Writer& raw(const char* s) { return raw(text(s)); }
    Writer& u8(size_t v) { b.push_back(uint8_t(v)); return *this; }
    Writer& u16(size_t v) { return u8(v >> 8).u8(v & 0xFF); }
    Writer& u64(uint64_t v) { for (int i = 56; i >= 0; i -= 8) u8(uint8_t(v >> i)); return *this; }
    Writer& b8(const Bytes& x) { return u8(x.size()).raw(x); }
};

struct Reader
{
    const uint8_t* p;
    size_t n;
    int32_t code;
    size_t pos = 0;
    const uint8_t* take(size_t k) { require(k <= n - pos, code); pos += k; return p + pos - k; }
    Secret raw(size_t k) { const uint8_t* q = take(k); return Secret(q, q + k); }
    uint8_t u8() { return *take(1); }
    size_t u16() { const uint8_t* q = take(2); return size_t(q[0]) << 8 | q[1]; }
    uint64_t u64() { uint64_t v = 0; const uint8_t* q = take(8); for (int i = 0; i < 8; i++) v = v << 8 | q[i]; return v; }
    Secret b8() { return raw(u8()); }
    bool done() const { return pos == n; }
};

// ---- cryptography (OpenSSL 3 libcrypto) ----

Secret randomBytes(size_t n)
{
    Secret b(n);
    require(RAND_bytes(b.data(), int(n)) == 1, SdkError);
    return b;
}

struct Key
{
    EVP_PKEY* k;
    ~Key() { EVP_PKEY_free(k); }
};

Bytes publicOf(int type, const Bytes& priv)
{
    Key key{EVP_PKEY_new_raw_private_key(type, nullptr, priv.data(), priv.size())};
    Bytes pub(32);
    size_t n = pub.size();
    require(key.k && EVP_PKEY_get_raw_public_key(key.k, pub.data(), &n) == 1 && n == 32, SdkError);
    return pub;
}

Bytes sign(const Bytes& seed, const char* tag, const Bytes& body)
{
    Key key{EVP_PKEY_new_raw_private_key(EVP_PKEY_ED25519, nullptr, seed.data(), seed.size())};
    Bytes message = Writer().raw(tag).raw(body).b, signature(64);
    size_t n = signature.size();
    EVP_MD_CTX* c = EVP_MD_CTX_new();
    bool ok = key.k && c && EVP_DigestSignInit(c, nullptr, nullptr, nullptr, key.k) == 1 &&
              EVP_DigestSign(c, signature.data(), &n, message.data(), message.size()) == 1 && n == 64;
    EVP_MD_CTX_free(c);
    require(ok, SdkError);
    return signature;
}

// Checks the Ed25519 signature that ends `signed_` (over tag ‖ the bytes before it).
bool verify(const Bytes& pub, const char* tag, const Bytes& signed_)
{
    if (signed_.size() < 64) return false;
    Key key{EVP_PKEY_new_raw_public_key(EVP_PKEY_ED25519, nullptr, pub.data(), pub.size())};
    Bytes message = Writer().raw(tag).raw(Bytes(signed_.begin(), signed_.end() - 64)).b;
    EVP_MD_CTX* c = EVP_MD_CTX_new();
    bool ok = key.k && c && EVP_DigestVerifyInit(c, nullptr, nullptr, nullptr, key.k) == 1 &&
              EVP_DigestVerify(c, signed_.data() + signed_.size() - 64, 64, message.data(), message.size()) == 1;
    EVP_MD_CTX_free(c);
    return ok;
}

Secret x25519(const Bytes& priv, const Bytes& peer)
{
    Key own{EVP_PKEY_new_raw_private_key(EVP_PKEY_X25519, nullptr, priv.data(), priv.size())};
    Key other{EVP_PKEY_new_raw_public_key(EVP_PKEY_X25519, nullptr, peer.data(), peer.size())};
    EVP_PKEY_CTX* c = own.k ? EVP_PKEY_CTX_new(own.k, nullptr) : nullptr;
    Secret shared(32);
    size_t n = shared.size();
    bool ok = c && other.k && EVP_PKEY_derive_init(c) == 1 && EVP_PKEY_derive_set_peer(c, other.k) == 1 &&
              EVP_PKEY_derive(c, shared.data(), &n) == 1 && n == 32;
    EVP_PKEY_CTX_free(c);
    require(ok, InvalidMessage);
    return shared;
}

Secret hkdf(const Bytes& key, const Bytes& salt, const Bytes& info, size_t length)
{
    EVP_KDF* kdf = EVP_KDF_fetch(nullptr, "HKDF", nullptr);
    EVP_KDF_CTX* c = kdf ? EVP_KDF_CTX_new(kdf) : nullptr;
    OSSL_PARAM params[] = {
        OSSL_PARAM_construct_utf8_string(OSSL_KDF_PARAM_DIGEST, const_cast<char*>("SHA256"), 0),
        OSSL_PARAM_construct_octet_string(OSSL_KDF_PARAM_KEY, const_cast<uint8_t*>(key.data()), key.size()),
        OSSL_PARAM_construct_octet_string(OSSL_KDF_PARAM_SALT, const_cast<uint8_t*>(salt.data()), salt.size()),
        OSSL_PARAM_construct_octet_string(OSSL_KDF_PARAM_INFO, const_cast<uint8_t*>(info.data()), info.size()),
        OSSL_PARAM_construct_end()};
    Secret out(length);
    bool ok = c && EVP_KDF_derive(c, out.data(), out.size(), params) == 1;
    EVP_KDF_CTX_free(c);
    EVP_KDF_free(kdf);
    require(ok, SdkError);
    return out;
}

Bytes sha256(const Bytes& data)
{
    Bytes digest(32);
    unsigned int n = 0;
    require(EVP_Digest(data.data(), data.size(), digest.data(), &n, EVP_sha256(), nullptr) == 1, SdkError);
    return digest;
}

// AES-256-GCM: returns ciphertext ‖ 16-byte tag.
Bytes seal(const Bytes& key, const Bytes& nonce, const Bytes& aad, const Bytes& plaintext)
{
    EVP_CIPHER_CTX* c = EVP_CIPHER_CTX_new();
    Bytes out(plaintext.size() + 16);
    int n = 0, m = 0;
    bool ok = c && EVP_EncryptInit_ex(c, EVP_aes_256_gcm(), nullptr, key.data(), nonce.data()) == 1 &&
              EVP_EncryptUpdate(c, nullptr, &n, aad.data(), int(aad.size())) == 1 &&
              (plaintext.empty() || EVP_EncryptUpdate(c, out.data(), &n, plaintext.data(), int(plaintext.size())) == 1) &&
              EVP_EncryptFinal_ex(c, out.data() + plaintext.size(), &m) == 1 &&
              EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, 16, out.data() + plaintext.size()) == 1;
    EVP_CIPHER_CTX_free(c);
    require(ok, SdkError);
    return out;
}

bool open(const Bytes& key, const Bytes& nonce, const Bytes& aad, const Bytes& sealed, Secret& plaintext)
{
    if (sealed.size() < 16) return false;
    size_t length = sealed.size() - 16;
    plaintext.assign(length, 0);
    Bytes tag(sealed.end() - 16, sealed.end());
    EVP_CIPHER_CTX* c = EVP_CIPHER_CTX_new();
    int n = 0;
    bool ok = c && EVP_DecryptInit_ex(c, EVP_aes_256_gcm(), nullptr, key.data(), nonce.data()) == 1 &&
              EVP_DecryptUpdate(c, nullptr, &n, aad.data(), int(aad.size())) == 1 &&
              (length == 0 || EVP_DecryptUpdate(c, plaintext.data(), &n, sealed.data(), int(length)) == 1) &&
              EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, 16, tag.data()) == 1 &&
              EVP_DecryptFinal_ex(c, plaintext.data() + length, &n) == 1;
    EVP_CIPHER_CTX_free(c);
    return ok;
}

// ---- state ----

struct Member
{
    Bytes credential, signatureKey;
    bool operator==(const Member& o) const { return credential == o.credential && signatureKey == o.signatureKey; }
};

struct Group
{
    Bytes id;
    uint64_t epoch = 0;
    bool active = true;
    Secret secret;
    std::vector<Member> members;

    size_t indexOf(const Member& m) const
    {
        for (size_t i = 0; i < members.size(); i++)
            if (members[i] == m) return i;
        return members.size();
    }

    // Key schedule: HKDF(epoch secret, salt = b8(group) ‖ u64(epoch), info = label).
    Secret derive(const char* label) const { return hkdf(secret, Writer().b8(id).u64(epoch).b, text(label), 32); }
};

struct Pending
{
    Secret privateKey;
    Bytes publicKey;
};

struct Client
{
    Member self;
    Secret seed;
    std::vector<Pending> pending;
    std::vector<Group> groups;

    Group* find(const Bytes& id)
    {
        for (auto& g : groups)
            if (g.id == id) return &g;
        return nullptr;
    }

    Bytes signedBody(const char* tag, const Bytes& body) const { return Writer().raw(body).raw(sign(seed, tag, body)).b; }
};

std::mutex mutex;
std::map<uint64_t, std::unique_ptr<Client>> clients;
std::map<uint8_t*, std::pair<size_t, uint64_t>> buffers;
uint64_t nextHandle = 1, nextToken = 1;

struct Out
{
    uint8_t* data;
    size_t length;
    uint64_t token;
};

int32_t give(Out* out, const Bytes& bytes)
{
    require(out && !bytes.empty(), InvalidInput);
    auto* data = static_cast<uint8_t*>(malloc(bytes.size()));
    require(data != nullptr, SdkError);
    memcpy(data, bytes.data(), bytes.size());
    buffers[data] = {bytes.size(), nextToken};
    *out = {data, bytes.size(), nextToken++};
    return Ok;
}

int32_t store(std::unique_ptr<Client> client, uint64_t* handle)
{
    clients[nextHandle] = std::move(client);
    *handle = nextHandle++;
    return Ok;
}

Client& clientOf(uint64_t handle)
{
    auto found = clients.find(handle);
    require(found != clients.end(), UnknownHandle);
    return *found->second;
}

// Every export runs under the one mutex and maps failures to status codes; out buffers start as {NULL,0,0}.
template <class F> int32_t guard(Out* out, F body)
{
    if (out) *out = {nullptr, 0, 0};
    std::lock_guard<std::mutex> hold(mutex);
    try { return body(); }
    catch (const Fail& f) { return f.code; }
    catch (const std::bad_alloc&) { return LimitExceeded; }
    catch (...) { return Panic; }
}

// ---- snapshot ----

Secret exportState(const Client& c)
{
    Writer w;
    w.raw("SXSN").u8(1).b8(c.self.credential).raw(c.seed).raw(c.self.signatureKey).u16(c.pending.size());
    for (auto& p : c.pending) w.raw(p.privateKey).raw(p.publicKey);
    w.u16(c.groups.size());
    for (auto& g : c.groups)
    {
        w.b8(g.id).u64(g.epoch).u8(g.active).raw(g.secret).u8(g.members.size());
        for (auto& m : g.members) w.b8(m.credential).raw(m.signatureKey);
    }
    return w.raw(sha256(w.b)).b;
}

std::unique_ptr<Client> importState(const Bytes& snapshot)
{
    require(snapshot.size() > 32, InvalidSnapshot);
    Bytes body(snapshot.begin(), snapshot.end() - 32);
    require(sha256(body) == Bytes(snapshot.end() - 32, snapshot.end()), InvalidSnapshot);
    Reader r{body.data(), body.size(), InvalidSnapshot};
    require(r.raw(4) == text("SXSN") && r.u8() == 1, InvalidSnapshot);
    auto c = std::make_unique<Client>();
    c->self.credential = r.b8();
    c->seed = r.raw(32);
    c->self.signatureKey = r.raw(32);
    require(!c->self.credential.empty() && c->self.credential.size() <= 128 &&
            publicOf(EVP_PKEY_ED25519, c->seed) == c->self.signatureKey, InvalidSnapshot);
    size_t pending = r.u16();
    require(pending <= MaxPending, InvalidSnapshot);
    for (size_t i = 0; i < pending; i++)
    {
        Pending p{r.raw(32), r.raw(32)};
        require(publicOf(EVP_PKEY_X25519, p.privateKey) == p.publicKey, InvalidSnapshot);
        c->pending.push_back(p);
    }
    size_t groups = r.u16();
    require(groups <= MaxGroups, InvalidSnapshot);
    for (size_t i = 0; i < groups; i++)
    {
        Group g;
        g.id = r.b8();
        g.epoch = r.u64();
        uint8_t active = r.u8();
        g.active = active == 1;
        g.secret = r.raw(32);
        size_t members = r.u8();
        for (size_t j = 0; j < members; j++)
        {
            Bytes credential = r.b8();
            g.members.push_back({credential, r.raw(32)});
        }
        require(!g.id.empty() && !c->find(g.id) && active <= 1 && members >= 1 && members <= MaxMembers &&
                g.indexOf(c->self) < members, InvalidSnapshot);
        c->groups.push_back(g);
    }
    require(r.done(), InvalidSnapshot);
    return c;
}

// ---- commands ----

using sxjson::Value;

Secret field(const Value& request, const char* name, size_t minimum, size_t maximum)
{
    const Value* v = request.get(name);
    Secret bytes;
    require(v && v->kind == 's' && sxjson::fromBase64(v->text, bytes), InvalidInput);
    require(bytes.size() <= maximum, LimitExceeded);
    require(bytes.size() >= minimum, InvalidInput);
    return bytes;
}

Member identity(const Value* v)
{
    require(v && v->kind == 'o', InvalidInput);
    Member m{field(*v, "credential", 1, 128), field(*v, "signature_key", 32, 32)};
    return m;
}

std::string b64(const Bytes& b) { return sxjson::toBase64(b.data(), b.size()); }

std::string identityJson(const Member& m)
{
    return "{\"credential\":\"" + b64(m.credential) + "\",\"signature_key\":\"" + b64(m.signatureKey) + "\"}";
}

Group& activeGroup(Client& c, const Value& request)
{
    Group* g = c.find(field(request, "group", 1, 255));
    require(g != nullptr, UnknownGroup);
    require(g->active, InvalidInput);
    return *g;
}

// Commit: "SXCM" 1 b8(group) u64(old epoch) u8(committer) u8(kind 1 add, 2 remove) b8(cred) sig_pub nonce[12],
// then for an add the new epoch secret sealed under the old epoch's commit key, then the committer's signature.
Bytes commitHeader(const Client& c, const Group& g, int kind, const Member& subject, const Bytes& nonce)
{
    return Writer().raw("SXCM").u8(1).b8(g.id).u64(g.epoch).u8(g.indexOf(c.self)).u8(kind)
        .b8(subject.credential).raw(subject.signatureKey).raw(nonce).b;
}

std::string addMember(Client& c, const Value& request)
{
    Group& g = activeGroup(c, request);
    Bytes package = field(request, "key_package", 1, 65536);
    Member expected = identity(request.get("expected"));
    // Key package: "SXKP" 1 b8(cred) sig_pub init_pub, signed by its owner.
    require(package.size() > 64, InvalidMessage);
    Reader r{package.data(), package.size() - 64, InvalidMessage};
    require(r.raw(4) == text("SXKP") && r.u8() == 1, InvalidMessage);
    Member joiner;
    joiner.credential = r.b8();
    joiner.signatureKey = r.raw(32);
    Bytes init = r.raw(32);
    require(r.done() && verify(joiner.signatureKey, "SXKP-SIG", package), InvalidMessage);
    require(joiner == expected && g.indexOf(joiner) == g.members.size(), IdentityMismatch);
    require(g.members.size() < MaxMembers, LimitExceeded);

    Secret next = randomBytes(32);
    Bytes nonce = randomBytes(12);
    Bytes header = commitHeader(c, g, 1, joiner, nonce);
    Bytes commit = c.signedBody("SXCM-SIG", Writer().raw(header).raw(seal(g.derive("sx commit"), nonce, header, next)).b);

    // Welcome: "SXWL" 1 b8(group) u64(new epoch) init_pub eph_pub nonce[12], then sealed
    // (epoch secret ‖ u8 adder ‖ u8 n ‖ n × (b8 cred ‖ sig_pub)), then the adder's signature.
    std::vector<Member> members = g.members;
    members.push_back(joiner);
    Secret ephemeral = randomBytes(32);
    Bytes ephemeralPublic = publicOf(EVP_PKEY_X25519, ephemeral), welcomeNonce = randomBytes(12);
    Bytes welcomeHeader = Writer().raw("SXWL").u8(1).b8(g.id).u64(g.epoch + 1).raw(init).raw(ephemeralPublic).raw(welcomeNonce).b;
    Secret welcomeKey = hkdf(x25519(ephemeral, init), g.id, Writer().raw("sx welcome").raw(init).raw(ephemeralPublic).b, 32);
    Writer content;
    content.raw(next).u8(g.indexOf(c.self)).u8(members.size());
    for (auto& m : members) content.b8(m.credential).raw(m.signatureKey);
    Bytes welcome = c.signedBody("SXWL-SIG", Writer().raw(welcomeHeader).raw(seal(welcomeKey, welcomeNonce, welcomeHeader, content.b)).b);

    // The add is in effect at once: the adder is at the welcome's epoch with both members.
    g.members = members;
    g.epoch++;
    g.secret = next;
    return "{\"type\":\"added\",\"commit\":\"" + b64(commit) + "\",\"welcome\":\"" + b64(welcome) + "\"}";
}

std::string joinGroup(Client& c, const Value& request)
{
    Bytes id = field(request, "group", 1, 255), welcome = field(request, "welcome", 1, MaxWire);
    const Value* list = request.get("expected_members");
    require(list && list->kind == 'a' && !list->items.empty() && list->items.size() <= 128, InvalidInput);
    std::vector<Member> expected;
    for (auto& item : list->items) expected.push_back(identity(&item));
    require(welcome.size() > 64, InvalidMessage);
    Reader r{welcome.data(), welcome.size() - 64, InvalidMessage};
    require(r.raw(4) == text("SXWL") && r.u8() == 1 && r.b8() == id, InvalidMessage);
    require(c.find(id) == nullptr, InvalidInput);
    uint64_t epoch = r.u64();
    Bytes init = r.raw(32), ephemeralPublic = r.raw(32), nonce = r.raw(12);
    Bytes header(welcome.begin(), welcome.begin() + long(r.pos));
    size_t slot = 0;
    while (slot < c.pending.size() && c.pending[slot].publicKey != init) slot++;
    require(slot < c.pending.size(), InvalidMessage);

    Secret welcomeKey = hkdf(x25519(c.pending[slot].privateKey, ephemeralPublic), id,
                             Writer().raw("sx welcome").raw(init).raw(ephemeralPublic).b, 32);
    Secret content;
    require(open(welcomeKey, nonce, header, r.raw(r.n - r.pos), content), InvalidMessage);
    Reader p{content.data(), content.size(), InvalidMessage};
    Group g;
    g.id = id;
    g.epoch = epoch;
    g.secret = p.raw(32);
    size_t adder = p.u8(), count = p.u8();
    for (size_t i = 0; i < count; i++)
    {
        Bytes credential = p.b8();
        g.members.push_back({credential, p.raw(32)});
    }
    require(p.done() && count >= 1 && count <= MaxMembers && adder < count &&
            verify(g.members[adder].signatureKey, "SXWL-SIG", welcome), InvalidMessage);

    // The welcome's members must be exactly the expected ones, each once, this client included.
    bool same = g.members.size() == expected.size() && g.indexOf(c.self) < count;
    for (auto& m : expected)
    {
        size_t once = 0;
        for (auto& n : g.members) once += n == m;
        for (auto& n : expected) once += n == m;
        same = same && once == 2;
    }
    require(same, IdentityMismatch);
    require(c.groups.size() < MaxGroups, LimitExceeded);
    c.groups.push_back(g);
    c.pending.erase(c.pending.begin() + long(slot));
    return "{\"type\":\"group\"}";
}

// Application message: "SXAP" 1 b8(group) u64(epoch) u8(sender) nonce[12], then the plaintext sealed under the
// epoch's application key, then the sender's signature.
std::string encrypt(Client& c, const Value& request)
{
    Group& g = activeGroup(c, request);
    Secret plaintext = field(request, "plaintext", 0, MaxPlaintext);
    Bytes nonce = randomBytes(12);
    Bytes header = Writer().raw("SXAP").u8(1).b8(g.id).u64(g.epoch).u8(g.indexOf(c.self)).raw(nonce).b;
    Bytes wire = c.signedBody("SXAP-SIG", Writer().raw(header).raw(seal(g.derive("sx app"), nonce, header, plaintext)).b);
    return "{\"type\":\"encrypted\",\"wire\":\"" + b64(wire) + "\"}";
}

std::string receive(Client& c, const Value& request)
{
    Group& g = activeGroup(c, request);
    Bytes wire = field(request, "wire", 1, MaxWire);
    require(wire.size() > 64, InvalidMessage);
    Reader r{wire.data(), wire.size() - 64, InvalidMessage};
    Bytes magic = r.raw(4);
    bool application = magic == text("SXAP");
    require((application || magic == text("SXCM")) && r.u8() == 1 && r.b8() == g.id && r.u64() == g.epoch, InvalidMessage);
    size_t sender = r.u8(), own = g.indexOf(c.self);
    require(sender < g.members.size() && sender != own &&
            verify(g.members[sender].signatureKey, application ? "SXAP-SIG" : "SXCM-SIG", wire), InvalidMessage);
    if (application)
    {
        Bytes nonce = r.raw(12), header(wire.begin(), wire.begin() + long(r.pos));
        Secret plaintext;
        require(open(g.derive("sx app"), nonce, header, r.raw(r.n - r.pos), plaintext), InvalidMessage);
        return "{\"type\":\"application\",\"sender_credential\":\"" + b64(g.members[sender].credential) +
               "\",\"plaintext\":\"" + b64(plaintext) + "\"}";
    }
    size_t kind = r.u8();
    Member subject;
    subject.credential = r.b8();
    subject.signatureKey = r.raw(32);
    Bytes nonce = r.raw(12), header(wire.begin(), wire.begin() + long(r.pos));
    size_t index = g.indexOf(subject);
    if (kind == 1)
    {
        Secret next;
        require(index == g.members.size() && g.members.size() < MaxMembers &&
                open(g.derive("sx commit"), nonce, header, r.raw(r.n - r.pos), next) && next.size() == 32, InvalidMessage);
        g.members.push_back(subject);
        g.secret = next;
    }
    else
    {
        require(kind == 2 && r.done() && index < g.members.size() && index != sender, InvalidMessage);
        // Removed itself: the group stays for status but is no longer active.
        if (index == own) g.active = false;
        else
        {
            g.members.erase(g.members.begin() + long(index));
            g.secret = randomBytes(32);
        }
    }
    g.epoch++;
    return "{\"type\":\"commit_applied\"}";
}

std::string removeMember(Client& c, const Value& request)
{
    Group& g = activeGroup(c, request);
    Member expected = identity(request.get("expected"));
    size_t index = g.indexOf(expected);
    require(index < g.members.size() && !(expected == c.self), IdentityMismatch);
    Bytes commit = c.signedBody("SXCM-SIG", commitHeader(c, g, 2, expected, randomBytes(12)));
    // Nobody left in a two-member group needs the next secret, so it is fresh and never sent.
    g.members.erase(g.members.begin() + long(index));
    g.epoch++;
    g.secret = randomBytes(32);
    return "{\"type\":\"removed\",\"commit\":\"" + b64(commit) + "\"}";
}

std::string command(Client& c, const Value& request)
{
    const Value* op = request.get("op");
    require(request.kind == 'o' && op && op->kind == 's', InvalidInput);
    const std::string& name = op->text;
    if (name == "identity") return "{\"type\":\"identity\",\"identity\":" + identityJson(c.self) + "}";
    if (name == "key_package")
    {
        Pending p{randomBytes(32), {}};
        p.publicKey = publicOf(EVP_PKEY_X25519, p.privateKey);
        Bytes package = c.signedBody("SXKP-SIG",
            Writer().raw("SXKP").u8(1).b8(c.self.credential).raw(c.self.signatureKey).raw(p.publicKey).b);
        // Unclaimed packages expire on the server and the ABI has no delete, so the oldest key goes first.
        if (c.pending.size() == MaxPending) c.pending.erase(c.pending.begin());
        c.pending.push_back(p);
        return "{\"type\":\"key_package\",\"key_package\":\"" + b64(package) + "\"}";
    }
    if (name == "create_group")
    {
        require(c.groups.size() < MaxGroups, LimitExceeded);
        Group g;
        g.id = randomBytes(16);
        g.secret = randomBytes(32);
        g.members.push_back(c.self);
        c.groups.push_back(g);
        return "{\"type\":\"group\",\"group\":\"" + b64(g.id) + "\"}";
    }
    if (name == "add_member") return addMember(c, request);
    if (name == "join_group") return joinGroup(c, request);
    if (name == "encrypt") return encrypt(c, request);
    if (name == "receive") return receive(c, request);
    if (name == "remove_member") return removeMember(c, request);
    if (name == "forget_group")
    {
        Bytes id = field(request, "group", 1, 255);
        Group* g = c.find(id);
        if (g) c.groups.erase(c.groups.begin() + (g - c.groups.data()));
        return std::string("{\"type\":\"forgotten\",\"removed\":") + (g ? "true" : "false") + "}";
    }
    if (name == "status")
    {
        Group* g = c.find(field(request, "group", 1, 255));
        require(g != nullptr, UnknownGroup);
        std::string members;
        for (auto& m : g->members) members += (members.empty() ? "" : ",") + identityJson(m);
        return "{\"type\":\"status\",\"epoch\":" + std::to_string(g->epoch) + ",\"active\":" +
               (g->active ? "true" : "false") + ",\"members\":[" + members + "]}";
    }
    fail(InvalidInput);
}

} // namespace

#define EXPORT extern "C" __attribute__((visibility("default")))

EXPORT uint32_t selsarex_mls_abi_version(void) { return 1; }

EXPORT uint32_t selsarex_mls_exporter_version(void) { return 1; }

EXPORT int32_t selsarex_mls_create(const uint8_t* credential, size_t length, uint64_t* handle)
{
    return guard(nullptr, [&] {
        require(handle != nullptr, InvalidInput);
        *handle = 0;
        require(credential && length >= 1 && length <= 128, InvalidInput);
        auto c = std::make_unique<Client>();
        c->self.credential.assign(credential, credential + length);
        c->seed = randomBytes(32);
        c->self.signatureKey = publicOf(EVP_PKEY_ED25519, c->seed);
        return store(std::move(c), handle);
    });
}

EXPORT int32_t selsarex_mls_import(const uint8_t* snapshot, size_t length, uint64_t* handle)
{
    return guard(nullptr, [&] {
        require(handle != nullptr, InvalidInput);
        *handle = 0;
        require(snapshot && length >= 1, InvalidInput);
        require(length <= MaxSnapshot, LimitExceeded);
        return store(importState(Bytes(snapshot, snapshot + length)), handle);
    });
}

EXPORT int32_t selsarex_mls_destroy(uint64_t handle)
{
    return guard(nullptr, [&] {
        require(clients.erase(handle) == 1, UnknownHandle);
        return Ok;
    });
}

EXPORT int32_t selsarex_mls_command(uint64_t handle, const uint8_t* json, size_t length, Out* out)
{
    return guard(out, [&] {
        Client& c = clientOf(handle);
        require(json != nullptr || length == 0, InvalidInput);
        require(length <= MaxJson, LimitExceeded);
        Value request;
        require(length > 0 && sxjson::Parser(reinterpret_cast<const char*>(json), length).parse(request), InvalidInput);
        std::string reply = command(c, request);
        Secret bytes(reply.begin(), reply.end());
        OPENSSL_cleanse(&reply[0], reply.size());
        return give(out, bytes);
    });
}

EXPORT int32_t selsarex_mls_export(uint64_t handle, Out* out)
{
    return guard(out, [&] { return give(out, exportState(clientOf(handle))); });
}

EXPORT int32_t selsarex_mls_export_secret(uint64_t handle, const uint8_t* group, size_t groupLength,
    const uint8_t* label, size_t labelLength, const uint8_t* context, size_t contextLength, size_t length, Out* out)
{
    return guard(out, [&] {
        Client& c = clientOf(handle);
        require(group && groupLength >= 1 && groupLength <= 255 && label && labelLength >= 1 && labelLength <= 128 &&
                (context || contextLength == 0) && contextLength <= 4096 && length >= 1 && length <= 64, InvalidInput);
        for (size_t i = 0; i < labelLength; i++)
            require(isalnum(label[i]) || (label[i] && strchr("._-:/", label[i])), InvalidInput);
        Group* g = c.find(Bytes(group, group + groupLength));
        require(g != nullptr, UnknownGroup);
        require(g->active, InvalidInput);
        // MLS-exporter-like: a function of the current epoch's secret, label, context and length only.
        Bytes contextHash = sha256(contextLength ? Bytes(context, context + contextLength) : Bytes());
        return give(out, hkdf(g->derive("sx exporter"), contextHash,
                              Writer().raw("sx export").b8(Bytes(label, label + labelLength)).u16(length).b, length));
    });
}

EXPORT int32_t selsarex_mls_buffer_free(Out buffer)
{
    return guard(nullptr, [&] {
        if (!buffer.data && !buffer.length && !buffer.token) return Ok;
        auto found = buffers.find(buffer.data);
        require(found != buffers.end() && found->second.first == buffer.length && found->second.second == buffer.token,
                InvalidBuffer);
        OPENSSL_cleanse(buffer.data, buffer.length);
        free(buffer.data);
        buffers.erase(found);
        return Ok;
    });
}
