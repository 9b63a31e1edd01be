// Stands in for the native MLS engine `selsarex_mls_core`: the small JSON reader and the Base64 codec that its
// command requests (compact objects written by Utf8JsonWriter) and replies need.
#pragma once
#include <cstdint>
#include <string>
#include <utility>
#include <vector>

namespace sxjson {

struct Value
{
    char kind = 0; // 's' string, 'o' object, 'a' array, 't' true, 'f' false, 'n' number, 'z' null
    std::string text;
    std::vector<std::pair<std::string, Value>> fields;
    std::vector<Value> items;

    const Value* get(const std::string& key) const
    {
        for (auto& field : fields)
            if (field.first == key) return &field.second;
        return nullptr;
    }
};

class Parser
{
public:
    Parser(const char* data, size_t length) : p(data), e(data + length) {}

    bool parse(Value& out)
    {
        try { out = value(0); ws(); return p == e; }
        catch (int) { return false; }
    }

private:
    const char* p;
    const char* e;

    [[noreturn]] static void bad() { throw 0; }
    void ws() { while (p < e && (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r')) p++; }
    char next() { if (p >= e) bad(); return *p++; }
    void word(const char* text) { for (; *text; text++) if (next() != *text) bad(); }

    Value value(int depth)
    {
        if (depth > 32) bad();
        ws();
        Value v;
        char c = p < e ? *p : 0;
        if (c == '{' || c == '[')
        {
            p++;
            v.kind = c == '{' ? 'o' : 'a';
            char close = c == '{' ? '}' : ']';
            ws();
            if (p < e && *p == close) { p++; return v; }
            for (;;)
            {
                if (v.kind == 'o')
                {
                    ws();
                    if (next() != '"') bad();
                    std::string key = string();
                    ws();
                    if (next() != ':') bad();
                    v.fields.emplace_back(std::move(key), value(depth + 1));
                }
                else v.items.push_back(value(depth + 1));
                ws();
                c = next();
                if (c == close) return v;
                if (c != ',') bad();
            }
        }
        if (c == '"') { p++; v.kind = 's'; v.text = string(); return v; }
        if (c == 't') { word("true"); v.kind = 't'; return v; }
        if (c == 'f') { word("false"); v.kind = 'f'; return v; }
        if (c == 'n') { word("null"); v.kind = 'z'; return v; }
        if (c == '-' || (c >= '0' && c <= '9'))
        {
            v.kind = 'n';
            while (p < e && ((*p >= '0' && *p <= '9') || *p == '-' || *p == '+' || *p == '.' || *p == 'e' || *p == 'E'))
                v.text += *p++;
            return v;
        }
        bad();
    }

    uint32_t hex4()
    {
        uint32_t u = 0;
        for (int i = 0; i < 4; i++)
        {
            char c = next();
            int d = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
            if (d < 0) bad();
            u = u << 4 | uint32_t(d);
        }
        return u;
    }

    // Reads the rest of a string after its opening quote, decoding escapes (\uXXXX included) to UTF-8.
    std::string string()
    {
        std::string s;
        for (;;)
        {
            char c = next();
            if (c == '"') return s;
            if (static_cast<unsigned char>(c) < 0x20) bad();
            if (c != '\\') { s += c; continue; }
            switch (c = next())
            {
            case '"': case '\\': case '/': s += c; break;
            case 'b': s += '\b'; break;
            case 'f': s += '\f'; break;
            case 'n': s += '\n'; break;
            case 'r': s += '\r'; break;
            case 't': s += '\t'; break;
            case 'u':
            {
                uint32_t u = hex4();
                if (u >= 0xDC00 && u < 0xE000) bad();
                if (u >= 0xD800 && u < 0xDC00)
                {
                    word("\\u");
                    uint32_t low = hex4();
                    if (low < 0xDC00 || low >= 0xE000) bad();
                    u = 0x10000 + ((u - 0xD800) << 10) + (low - 0xDC00);
                }
                if (u < 0x80) s += char(u);
                else if (u < 0x800) { s += char(0xC0 | u >> 6); s += char(0x80 | (u & 0x3F)); }
                else if (u < 0x10000) { s += char(0xE0 | u >> 12); s += char(0x80 | (u >> 6 & 0x3F)); s += char(0x80 | (u & 0x3F)); }
                else { s += char(0xF0 | u >> 18); s += char(0x80 | (u >> 12 & 0x3F)); s += char(0x80 | (u >> 6 & 0x3F)); s += char(0x80 | (u & 0x3F)); }
                break;
            }
            default: bad();
            }
        }
    }
};

inline const char* alphabet() { return "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"; }

// Standard Base64 with padding, as GetBytesFromBase64 on the C# side requires.
inline std::string toBase64(const uint8_t* data, size_t length)
{
    std::string s;
    s.reserve((length + 2) / 3 * 4);
    for (size_t i = 0; i < length; i += 3)
    {
        uint32_t v = uint32_t(data[i]) << 16 | (i + 1 < length ? uint32_t(data[i + 1]) << 8 : 0) | (i + 2 < length ? data[i + 2] : 0);
        s += alphabet()[v >> 18];
        s += alphabet()[v >> 12 & 63];
        s += i + 1 < length ? alphabet()[v >> 6 & 63] : '=';
        s += i + 2 < length ? alphabet()[v & 63] : '=';
    }
    return s;
}

// Strict decoder: length a multiple of four, at most two trailing '=' and nothing else outside the alphabet.
inline bool fromBase64(const std::string& s, std::vector<uint8_t>& out)
{
    out.clear();
    if (s.size() % 4) return false;
    size_t pad = s.size() >= 1 && s[s.size() - 1] == '=' ? (s.size() >= 2 && s[s.size() - 2] == '=' ? 2 : 1) : 0;
    out.reserve(s.size() / 4 * 3);
    uint32_t v = 0;
    for (size_t i = 0; i < s.size(); i++)
    {
        int d = 0;
        if (i < s.size() - pad)
        {
            char c = s[i];
            d = c >= 'A' && c <= 'Z' ? c - 'A' : c >= 'a' && c <= 'z' ? c - 'a' + 26 : c >= '0' && c <= '9' ? c - '0' + 52
                : c == '+' ? 62 : c == '/' ? 63 : -1;
            if (d < 0) return false;
        }
        v = v << 6 | uint32_t(d);
        if (i % 4 == 3)
        {
            out.push_back(uint8_t(v >> 16));
            out.push_back(uint8_t(v >> 8));
            out.push_back(uint8_t(v));
            v = 0;
        }
    }
    out.resize(out.size() - pad);
    return true;
}

}
