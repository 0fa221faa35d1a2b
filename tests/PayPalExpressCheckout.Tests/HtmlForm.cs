/*
 * Turns a page's HTML into the post a browser would make, so tests can submit admin forms without
 * a browser. Fields reads the first form's values with regular expressions; With starts from those
 * values, replaces the given names and appends the pressed button. Each name maps to a list of
 * values because a name can occur on several inputs, and every value in the list is posted.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace PayPalExpressCheckout.Tests;

/// <summary>
/// The fields a browser would send for the first form of a page: text and hidden inputs, checked checkboxes,
/// selected options
/// </summary>
public static class HtmlForm
{
    public static Dictionary<string, List<string>> Fields(string html)
    {
        // The lazy .*? with Singleline takes only the first form, even across line breaks. A page
        // with no form gives empty text and therefore no fields.
        var form = Regex.Match(html, "<form.*?</form>", RegexOptions.Singleline).Value;
        var fields = new Dictionary<string, List<string>>();
        // Values are HTML-decoded, so "&amp;" in the markup is posted as "&".
        void Add(string name, string value)
        {
            if (!fields.TryGetValue(name, out var values))
                fields[name] = values = new List<string>();
            values.Add(WebUtility.HtmlDecode(value));
        }

        foreach (Match input in Regex.Matches(form, "<input[^>]*>"))
        {
            var name = Attribute(input.Value, "name");
            // An input without a type counts as text. Inputs without a name are skipped, and a
            // checkbox is kept only when the text "checked" occurs in its tag.
            var type = Attribute(input.Value, "type") ?? "text";
            if (name == null || (type == "checkbox" && !input.Value.Contains("checked")))
                continue;
            // A missing value attribute posts an empty string.
            Add(name, Attribute(input.Value, "value") ?? "");
        }

        foreach (Match select in Regex.Matches(form, "<select[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
        {
            // Only the first option marked as selected counts. A select with no selected option
            // adds nothing.
            var selected = Regex.Match(select.Groups[2].Value, "<option[^>]*selected[^>]*>");
            if (selected.Success)
                Add(select.Groups[1].Value, Attribute(selected.Value, "value"));
        }

        return fields;
    }

    /// <summary>The form's fields with some set (a bool true/false checks or unchecks a checkbox)</summary>
    public static FormUrlEncodedContent With(string html, string button, params (string Name, string Value)[] changes)
    {
        var fields = Fields(html);
        foreach (var (name, value) in changes)
            fields[name] = value == "false" ? new List<string> { "false" } : new List<string> { value };
        var pairs = fields.SelectMany(f => f.Value.Select(v => new KeyValuePair<string, string>(f.Key, v))).ToList();
        // The button is posted as a field with an empty value, so the server can tell which submit
        // button was pressed.
        pairs.Add(new KeyValuePair<string, string>(button, ""));
        return new FormUrlEncodedContent(pairs);
    }

    /// <summary>
    /// Matches only name="value" in double quotes with whitespace before it. Any other quoting, or
    /// a missing attribute, gives null.
    /// </summary>
    private static string Attribute(string tag, string name) =>
        Regex.Match(tag, $"\\s{name}=\"([^\"]*)\"") is { Success: true } m ? m.Groups[1].Value : null;
}
