// Stand-in for Graph 1.6's $filter (see Program.cs): the forms that Briretro.IL.AzureAD writes — startswith(p,'v'),
// p eq 'v', p eq true, p/any(x:startswith(x,'v')), and, or, parentheses — evaluated case-insensitively on users and groups.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

public class Filter
{
    private readonly List<string> _tokens;
    private int _position;

    private Filter(string text)
    {
        _tokens = Regex.Matches(text, @"'(?:[^']|'')*'|[A-Za-z_][\w./]*|[(),:]").Select(m => m.Value).ToList();
    }

    public static Func<JsonObject, bool> Parse(string text)
    {
        var filter = new Filter(text);
        var predicate = filter.Or();
        if (filter._position != filter._tokens.Count)
        {
            throw new FormatException("Unexpected " + filter._tokens[filter._position] + " in $filter");
        }
        return predicate;
    }

    private string Next() => _position < _tokens.Count ? _tokens[_position++] : throw new FormatException("Unexpected end of $filter");

    private bool Accept(string token)
    {
        if (_position < _tokens.Count && string.Equals(_tokens[_position], token, StringComparison.OrdinalIgnoreCase))
        {
            _position++;
            return true;
        }
        return false;
    }

    private void Expect(string token)
    {
        if (!Accept(token))
        {
            throw new FormatException($"Expected {token} in $filter");
        }
    }

    private Func<JsonObject, bool> Or()
    {
        var left = And();
        while (Accept("or"))
        {
            var l = left;
            var r = And();
            left = o => l(o) || r(o);
        }
        return left;
    }

    private Func<JsonObject, bool> And()
    {
        var left = Unary();
        while (Accept("and"))
        {
            var l = left;
            var r = Unary();
            left = o => l(o) && r(o);
        }
        return left;
    }

    private Func<JsonObject, bool> Unary()
    {
        if (Accept("("))
        {
            var inner = Or();
            Expect(")");
            return inner;
        }
        var name = Next();
        if (name.Equals("startswith", StringComparison.OrdinalIgnoreCase))
        {
            Expect("(");
            var property = Next();
            Expect(",");
            var value = Literal();
            Expect(")");
            return o => Values(o, property).Any(v => v.StartsWith(value, StringComparison.OrdinalIgnoreCase));
        }
        if (name.EndsWith("/any", StringComparison.OrdinalIgnoreCase))
        {
            Expect("(");
            var variable = Next();
            Expect(":");
            var inner = Unary();
            Expect(")");
            var property = name.Substring(0, name.Length - 4);
            return o => Values(o, property).Any(v => inner(new JsonObject { [variable] = v }));
        }
        Expect("eq");
        var expected = _tokens[_position].StartsWith("'") ? Literal() : Next();
        // An array property matches eq here when any element equals the value, whereas Graph needs
        // any() to filter a multi-valued property.
        return o => Values(o, name).Any(v => string.Equals(v, expected, StringComparison.OrdinalIgnoreCase));
    }

    private string Literal()
    {
        var token = Next();
        return token.Substring(1, token.Length - 2).Replace("''", "'");
    }

    private static IEnumerable<string> Values(JsonObject item, string property)
    {
        var value = item[property];
        return value is JsonArray array ? array.Select(v => v?.ToString()).Where(v => v != null) : value == null ? new string[0] : new[] { value.ToString() };
    }
}
