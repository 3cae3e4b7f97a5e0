using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using TorroZo.Data.Bson;
using TorroZo.Restme.MongoDb.Utils;

namespace TorroZo.Restme.MongoDb.CoreLibs;

/// <summary>
/// Reads the SQL-like filters the repositories pass ("clientId = @clientId and status = 10") into
/// a filter document. It knows comparisons with a parameter or a literal, IN and NOT IN lists,
/// IS [NOT] NULL, LIKE, AND, OR, NOT and parentheses; @name takes the property of that name, in
/// any case, from the parameters. Anything else, such as a subquery, throws NotSupportedException.
/// </summary>
public sealed class SqlFilterParser
{
    private static readonly Regex TokenPattern = new(
        @"\s*(?:(?<str>'(?:[^']|'')*')|(?<num>-?\d+(?:\.\d+)?)|(?<param>@\w+)|(?<op><=|>=|<>|!=|=|<|>|\(|\)|,)|(?<word>[A-Za-z_][\w.]*)|(?<bad>\S))",
        RegexOptions.Compiled);

    private readonly Type _type;
    private readonly object? _parameters;
    private readonly List<(string Kind, string Text)> _tokens;
    private int _position;

    private SqlFilterParser(Type type, string filter, object? parameters)
    {
        _type = type;
        _parameters = parameters;
        _tokens = TokenPattern.Matches(filter)
            .Select(m => m.Groups.Values.Skip(1).First(g => g.Success))
            .Select(g => (g.Name, g.Value))
            .ToList();
    }

    public static BsonDocument Parse(Type type, string filter, object? parameters)
    {
        var parser = new SqlFilterParser(type, filter, parameters);
        var document = parser.Or();
        if (parser._position < parser._tokens.Count)
            throw parser.Unsupported();
        return document;
    }

    private BsonDocument Or() => Join("$or", "or", And);

    private BsonDocument And() => Join("$and", "and", Factor);

    private BsonDocument Join(string op, string keyword, Func<BsonDocument> next)
    {
        var parts = new List<BsonDocument> { next() };
        while (Accept(keyword))
            parts.Add(next());
        return parts.Count == 1 ? parts[0] : new BsonDocument(op, new BsonArray(parts));
    }

    private BsonDocument Factor()
    {
        if (Accept("not"))
            return new BsonDocument("$nor", new BsonArray { Factor() });
        if (Accept("("))
        {
            var inner = Or();
            Expect(")");
            return inner;
        }
        var field = Next();
        if (field.Kind != "word")
            throw Unsupported();
        var (name, memberType) = ElementNames.Resolve(_type, field.Text);
        if (Accept("is"))
        {
            var negated = Accept("not");
            Expect("null");
            return new BsonDocument(name, negated ? new BsonDocument("$ne", BsonNull.Value) : BsonNull.Value);
        }
        var not = Accept("not");
        if (Accept("in"))
            return new BsonDocument(name, new BsonDocument(not ? "$nin" : "$in", List(memberType)));
        if (Accept("like"))
        {
            var pattern = Value(memberType).ToString()!;
            var regex = new BsonRegularExpression("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", "i");
            return new BsonDocument(name, not ? new BsonDocument("$not", regex) : regex);
        }
        if (not)
            throw Unsupported();
        var op = Next();
        var value = Value(memberType);
        return op.Text switch
        {
            "=" => new BsonDocument(name, value),
            "!=" or "<>" => new BsonDocument(name, new BsonDocument("$ne", value)),
            "<" => new BsonDocument(name, new BsonDocument("$lt", value)),
            "<=" => new BsonDocument(name, new BsonDocument("$lte", value)),
            ">" => new BsonDocument(name, new BsonDocument("$gt", value)),
            ">=" => new BsonDocument(name, new BsonDocument("$gte", value)),
            _ => throw Unsupported()
        };
    }

    private BsonArray List(Type? memberType)
    {
        Expect("(");
        var values = new BsonArray();
        do
        {
            var value = Value(memberType);
            if (value is BsonArray items)
                values.AddRange(items);
            else
                values.Add(value);
        } while (Accept(","));
        Expect(")");
        return values;
    }

    private BsonValue Value(Type? memberType)
    {
        var token = Next();
        switch (token.Kind)
        {
            case "str":
                return BsonValues.ToBson(token.Text[1..^1].Replace("''", "'"), memberType);
            case "num":
                if (token.Text.Contains('.'))
                    return double.Parse(token.Text, CultureInfo.InvariantCulture);
                var number = long.Parse(token.Text, CultureInfo.InvariantCulture);
                return number is >= int.MinValue and <= int.MaxValue ? new BsonInt32((int)number) : new BsonInt64(number);
            case "param":
                return BsonValues.ToBson(Parameter(token.Text[1..]), memberType);
            case "word" when token.Text.Equals("null", StringComparison.OrdinalIgnoreCase):
                return BsonNull.Value;
            case "word" when bool.TryParse(token.Text, out var flag):
                return flag;
            default:
                throw Unsupported();
        }
    }

    private object? Parameter(string name)
    {
        if (_parameters is IDictionary dictionary)
        {
            foreach (DictionaryEntry entry in dictionary)
                if (string.Equals(entry.Key.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    return entry.Value;
        }
        else if (_parameters?.GetType().GetProperties()
                     .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) is { } property)
        {
            return property.GetValue(_parameters);
        }
        throw new ArgumentException($"No value is given for the parameter @{name}.");
    }

    private bool Accept(string text)
    {
        if (_position >= _tokens.Count || !string.Equals(_tokens[_position].Text, text, StringComparison.OrdinalIgnoreCase))
            return false;
        _position++;
        return true;
    }

    private void Expect(string text)
    {
        if (!Accept(text))
            throw Unsupported();
    }

    private (string Kind, string Text) Next() => _position < _tokens.Count ? _tokens[_position++] : throw Unsupported();

    private NotSupportedException Unsupported()
    {
        var rest = new StringBuilder();
        foreach (var token in _tokens.Skip(Math.Max(0, _position - 1)).Take(6))
            rest.Append(token.Text).Append(' ');
        return new NotSupportedException($"The filter cannot be read near '{rest.ToString().Trim()}'.");
    }
}
