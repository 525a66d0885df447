/*
 * Fills a text template, stored as a resource embedded in this assembly, with the public fields of
 * a data object, then rewrites bracketed tags through registered callbacks. BuildWebPage loads the
 * template with GetPage, replaces <%=Name%> placeholders with encoded strings or ints, and repeats
 * <%Name%>...<%/Name%> blocks once per list or dictionary item. Its result then goes through
 * AddMarkup, so modifiers must be added before building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModulePageBuilder
{
    public class PageBuilder
    {
        private Dictionary<string, Func<string, string, string>> _modifiers;

        public PageBuilder()
        {
			_modifiers = new Dictionary<string, Func<string, string, string>>();
		}

		/// <summary>
		/// Dictionary.Add throws if the prefix is already registered.
		/// </summary>
		public void AddModifier(string prefix, Func<string, string, string> modifier)
		{
			_modifiers.Add(prefix, modifier);
		}

		public string BuildWebPage(object data, string pagePath)
		{
			string page = GetPage(pagePath);
			// Types are compared exactly, so fields of any other type leave their placeholders in
			// the page.
			FieldInfo[] fields = data.GetType().GetFields();
			foreach (var field in fields)
            {
                var value = field.GetValue(data);

				if (value != null)
				{
					if (value.GetType() == typeof(String))
					{
						page = page.Replace("<%=" + field.Name + "%>", WebUtility.HtmlEncode((string)value));
					}
					else if (value.GetType() == typeof(int))
					{
						page = page.Replace("<%=" + field.Name + "%>", value.ToString());
					}
					else if (value.GetType() == typeof(List<string>))
					{
						var tval = (List<string>)value;

						// Without RegexOptions.Singleline the greedy .* stays on one line, so a
						// block must fit on one line, and two blocks on that line merge into one
						// match.
						Regex blockRegex = new Regex("<%" + field.Name + "%>.*<%\\/" + field.Name + "%>");
						foreach (Match match in blockRegex.Matches(page))
						{
							string block = match.Value.Replace("<%" + field.Name + "%>", "").Replace("<%/" + field.Name + "%>", "");

							string replaceblock = "";
							foreach (var item in tval)
							{
								// With block "<li><%==Value%></li>" and items "a","b" this yields
								// "<li>a</li><li>b</li>", and an empty list removes the block.
								string tblock = block.Replace("<%==Value%>", WebUtility.HtmlEncode(item));
								replaceblock += tblock;
							}

							page = page.Replace(match.Value, replaceblock);
						}
					}
					else if (value.GetType() == typeof(Dictionary<string, string>))
					{
						var tval = (Dictionary<string, string>)value;

						Regex blockRegex = new Regex("<%" + field.Name + "%>.*<%\\/" + field.Name + "%>");
						foreach (Match match in blockRegex.Matches(page))
						{
							string block = match.Value.Replace("<%" + field.Name + "%>", "").Replace("<%/" + field.Name + "%>", "");

							string replaceblock = "";
							foreach (var item in tval)
							{
								string tblock = block.Replace("<%==Key%>", WebUtility.HtmlEncode(item.Key)).Replace("<%==Value%>", WebUtility.HtmlEncode(item.Value));
								replaceblock += tblock;
							}

							page = page.Replace(match.Value, replaceblock);
						}
					}
					else if (value.GetType() == typeof(Dictionary<string, Dictionary<string, string>>))
					{
						var tval = (Dictionary<string, Dictionary<string, string>>)value;

						Regex blockRegex = new Regex("<%" + field.Name + "%>.*<%\\/" + field.Name + "%>");
						foreach (Match match in blockRegex.Matches(page))
						{
							string block = match.Value.Replace("<%" + field.Name + "%>", "").Replace("<%/" + field.Name + "%>", "");

							string replaceblock = "";
							foreach (var item in tval)
							{
								string tblock = block.Replace("<%==Key%>", WebUtility.HtmlEncode(item.Key));
								foreach (var entry in item.Value)
									tblock = tblock.Replace("<%==" + entry.Key + "%>", WebUtility.HtmlEncode(entry.Value));
								replaceblock += tblock;
							}

							page = page.Replace(match.Value, replaceblock);
						}
					}
				}
				else
                {
					// A null field blanks only its scalar placeholder, and block tags stay.
					page = page.Replace("<%=" + field.Name + "%>", "");
				}
			}
			page = AddMarkup(page);

			return page;
		}

		private string AddMarkup(string text)
		{
			// Group 2 is the tag name and group 3 the body up to the first matching closing tag.
			Regex tagRegex = new Regex(@"(\[([^\[\]]*[^\[\]]*)\])([^\2]*?)(\[\/\2\])");
			foreach (Match match in tagRegex.Matches(text))
			{
				string key = match.Groups[2].Value;
				string msg = match.Groups[3].Value;

				if (_modifiers.ContainsKey(key))
				{
					msg = _modifiers[key].Invoke(key, msg);
				}
				else if (_modifiers.ContainsKey("*"))
				{
					msg = _modifiers["*"].Invoke(key, msg);
				}

				// Tags without a modifier are stripped and keep their body, and Replace rewrites
				// every identical occurrence at once.
				text = text.Replace(match.Value, msg);
			}

			return text;
		}

		public string GetPage(string path)
		{
			// Slashes become dots to match manifest resource names, and an unknown path gives an
			// empty page.
			path = path.Replace("/", ".");
            var assembly = Assembly.GetExecutingAssembly();
			if (assembly.GetManifestResourceNames().Contains(path))
			{
				using (Stream stream = assembly.GetManifestResourceStream(path))
				using (StreamReader reader = new StreamReader(stream))
					return reader.ReadToEnd();
			}
			else
            {
				return "";
            }
		}
	}
}
