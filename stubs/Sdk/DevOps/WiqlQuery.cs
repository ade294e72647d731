// Stands in for the Azure DevOps Services WIQL engine: reads the subset of flat work-item queries DevOpsService
// writes (Select ... From WorkItems Where [field] =, contains, >=, <= 'literal' joined by And / Or with
// parentheses, Order By [field] Asc / Desc) and runs it over the stored items. Dates compare by day (M/d/yyyy).
// A query it can't read is answered as the service does, with 400.
using System.Globalization;
using System.Net;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    internal class WiqlQuery
    {
        /// <summary>
        /// Only these fields are known here. Any other field, even one the service has, is refused
        /// with TF51005.
        /// </summary>
        static readonly Dictionary<string, Type> _fields = new(StringComparer.OrdinalIgnoreCase)
        {
            ["System.Id"] = typeof(int),
            ["System.Parent"] = typeof(int),
            ["Microsoft.VSTS.Common.Priority"] = typeof(int),
            ["System.ChangedDate"] = typeof(DateTime),
            ["System.Title"] = typeof(string),
            ["System.State"] = typeof(string),
            ["System.WorkItemType"] = typeof(string),
            ["System.TeamProject"] = typeof(string),
            ["System.AssignedTo"] = typeof(string),
            ["System.Description"] = typeof(string),
            ["Microsoft.VSTS.TCM.ReproSteps"] = typeof(string),
        };

        readonly List<(char Kind, string Text)> _tokens = new();
        int _next;
        Func<Dictionary<string, object>, bool> _where = _ => true;
        readonly List<(string Field, bool Desc)> _order = new();

        public static WiqlQuery Parse(string wiql)
        {
            var query = new WiqlQuery();
            query.Tokenize(wiql ?? throw Bad("The query text is missing."));
            query.Expect("select");
            do { query.Field(); } while (query.Accept(','));
            query.Expect("from");
            query.Expect("workitems");
            if (query.Accept("where")) { query._where = query.Or(); }
            if (query.Accept("order"))
            {
                query.Expect("by");
                do
                {
                    var field = query.Field();
                    var desc = query.Accept("desc");
                    if (!desc) { query.Accept("asc"); }
                    query._order.Add((field, desc));
                }
                while (query.Accept(','));
            }
            if (query._next < query._tokens.Count) { throw Bad($"Unexpected '{query._tokens[query._next].Text}'."); }
            return query;
        }

        public IEnumerable<Dictionary<string, object>> Run(IEnumerable<Dictionary<string, object>> items)
        {
            var matches = items.Where(_where).ToList();
            if (_order.Count == 0) { return matches; }
            IOrderedEnumerable<Dictionary<string, object>> sorted = null;
            foreach (var (field, desc) in _order)
            {
                Func<Dictionary<string, object>, object> key = f => f.GetValueOrDefault(field);
                sorted = sorted == null
                    ? (desc ? matches.OrderByDescending(key, ValueComparer.Instance) : matches.OrderBy(key, ValueComparer.Instance))
                    : (desc ? sorted.ThenByDescending(key, ValueComparer.Instance) : sorted.ThenBy(key, ValueComparer.Instance));
            }
            return sorted;
        }

        static HttpRequestException Bad(string message) => DevOpsStore.Fail(HttpStatusCode.BadRequest, "TF51006: The query could not be read. " + message);

        void Tokenize(string text)
        {
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; }
                else if (c == '[')
                {
                    int end = text.IndexOf(']', i);
                    if (end < 0) { throw Bad("A field name is not closed."); }
                    _tokens.Add(('F', text.Substring(i + 1, end - i - 1)));
                    i = end + 1;
                }
                else if (c == '\'')
                {
                    var literal = new System.Text.StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= text.Length) { throw Bad("A literal is not closed."); }
                        if (text[i] == '\'' && (i + 1 >= text.Length || text[i + 1] != '\'')) { i++; break; }
                        if (text[i] == '\'') { i++; }
                        literal.Append(text[i]);
                    }
                    _tokens.Add(('S', literal.ToString()));
                }
                else if ((c == '>' || c == '<') && i + 1 < text.Length && text[i + 1] == '=') { _tokens.Add(('O', c + "=")); i += 2; }
                else if (c == '=' || c == '(' || c == ')' || c == ',') { _tokens.Add((c == '=' ? 'O' : c, c.ToString())); i++; }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '.')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.')) { i++; }
                    _tokens.Add(('W', text.Substring(start, i - start)));
                }
                else { throw Bad($"Unexpected '{c}'."); }
            }
        }

        bool Accept(string word)
        {
            if (_next < _tokens.Count && _tokens[_next].Kind == 'W' && _tokens[_next].Text.Equals(word, StringComparison.OrdinalIgnoreCase)) { _next++; return true; }
            return false;
        }

        bool Accept(char kind)
        {
            if (_next < _tokens.Count && _tokens[_next].Kind == kind) { _next++; return true; }
            return false;
        }

        void Expect(string word)
        {
            if (!Accept(word)) { throw Bad($"Expected '{word}'."); }
        }

        (char Kind, string Text) Take(string what)
        {
            if (_next >= _tokens.Count) { throw Bad($"Expected {what} at the end."); }
            return _tokens[_next++];
        }

        // [Title], [System.Title] and [Work Item Type] name the same kind of field; a bare word works too.
        string Field()
        {
            var (kind, text) = Take("a field");
            if (kind != 'F' && kind != 'W') { throw Bad($"Expected a field, not '{text}'."); }
            var name = text.Trim();
            // For example, [Priority] becomes System.Priority, which is not in the table, so it
            // gets TF51005 even though the service accepts the friendly name Priority. [Assigned
            // To] becomes System.AssignedTo and is found.
            if (!name.Contains('.')) { name = "System." + name.Replace(" ", ""); }
            return _fields.Keys.FirstOrDefault(f => f.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw Bad($"TF51005: The field '{text}' does not exist.");
        }

        // And binds before Or.
        Func<Dictionary<string, object>, bool> Or()
        {
            var left = And();
            while (Accept("or")) { var l = left; var r = And(); left = f => l(f) || r(f); }
            return left;
        }

        Func<Dictionary<string, object>, bool> And()
        {
            var left = Primary();
            while (Accept("and")) { var l = left; var r = Primary(); left = f => l(f) && r(f); }
            return left;
        }

        Func<Dictionary<string, object>, bool> Primary()
        {
            if (Accept('('))
            {
                var inner = Or();
                if (!Accept(')')) { throw Bad("A parenthesis is not closed."); }
                return inner;
            }
            var field = Field();
            var type = _fields[field];
            var op = Take("an operator");
            // Word operators the service accepts, such as In, Under or Ever, are refused here with
            // 400. <, > and <> already fail in Tokenize.
            var opText = op.Kind == 'O' ? op.Text : op.Kind == 'W' && op.Text.Equals("contains", StringComparison.OrdinalIgnoreCase) ? "contains" : throw Bad($"Unknown operator '{op.Text}'.");
            var (kind, literal) = Take("a literal");
            if (kind != 'S') { throw Bad($"Expected a quoted literal, not '{literal}'."); }
            if (opText == "contains" && type != typeof(string)) { throw Bad($"contains can't be used with {field}."); }
            object target = literal;
            if (type == typeof(int))
            {
                target = int.TryParse(literal, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : throw Bad($"'{literal}' is not a number.");
            }
            else if (type == typeof(DateTime))
            {
                target = DateTime.TryParseExact(literal, "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : throw Bad($"'{literal}' is not a date.");
            }
            return f =>
            {
                var value = f.GetValueOrDefault(field);
                if (opText == "contains") { return ((string)value ?? "").Contains(literal, StringComparison.OrdinalIgnoreCase); }
                if (value == null && type != typeof(string)) { return false; }
                int c = value is DateTime d ? d.Date.CompareTo(((DateTime)target).Date) : ValueComparer.Instance.Compare(value ?? "", target);
                return opText == "=" ? c == 0 : opText == ">=" ? c >= 0 : c <= 0;
            };
        }

        class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new();

            public int Compare(object x, object y)
            {
                if (x == null || y == null) { return x == null ? (y == null ? 0 : -1) : 1; }
                if (x is string a && y is string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }
                return Comparer<object>.Default.Compare(x, y);
            }
        }
    }
}
