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

		public void AddModifier(string prefix, Func<string, string, string> modifier)
		{
			// A prefix registered twice throws.
			_modifiers.Add(prefix, modifier);
		}

		public string BuildWebPage(object data, string pagePath)
		{
			string page = GetPage(pagePath);
			FieldInfo[] fields = data.GetType().GetFields();
			foreach (var field in fields)
            {
                var value = field.GetValue(data);

				if (value != null)
				{
					// Only exact runtime types match, so a subclass or other collection type
					// leaves its tags untouched.
					if (value.GetType() == typeof(String))
					{
						string tval = (string)value;
						page = page.Replace("<%=" + field.Name + "%>", WebUtility.HtmlEncode(tval));
					}
					else if (value.GetType() == typeof(int))
					{
						int tval = (int)value;
						page = page.Replace("<%=" + field.Name + "%>", tval.ToString());
					}
					else if (value.GetType() == typeof(List<string>))
					{
						var tval = (List<string>)value;

						// The greedy ".*" does not cross newlines, so an open tag and its close
						// must sit on one line. Two blocks for the same field on one line are
						// taken as a single match.
						Regex ieRegex = new Regex("<%" + field.Name + "%>.*<%\\/" + field.Name + "%>");
						foreach (Match matches in ieRegex.Matches(page))
						{
							string block = matches.Value.Replace("<%" + field.Name + "%>", "").Replace("<%/" + field.Name + "%>", "");

							string replaceblock = "";
							foreach (var data1 in tval)
							{
								string tblock = block.Replace("<%==Value%>", WebUtility.HtmlEncode(data1));
								replaceblock += tblock;
							}

							page = page.Replace(matches.Value, replaceblock);
						}
					}
					else if (value.GetType() == typeof(Dictionary<string, string>))
					{
						var tval = (Dictionary<string, string>)value;

						Regex ieRegex = new Regex("<%" + field.Name + "%>.*<%\\/" + field.Name + "%>");
						foreach (Match matches in ieRegex.Matches(page))
						{
							string block = matches.Value.Replace("<%" + field.Name + "%>", "").Replace("<%/" + field.Name + "%>", "");

							string replaceblock = "";
							foreach (var data1 in tval)
							{
								string tblock = block.Replace("<%==Key%>", WebUtility.HtmlEncode(data1.Key)).Replace("<%==Value%>", WebUtility.HtmlEncode(data1.Value));
								replaceblock += tblock;
							}

							page = page.Replace(matches.Value, replaceblock);
						}
					}
					else if (value.GetType() == typeof(Dictionary<string, Dictionary<string, string>>))
					{
						var tval = (Dictionary<string, Dictionary<string, string>>)value;

						Regex ieRegex = new Regex("<%" + field.Name + "%>.*<%\\/" + field.Name + "%>");
						foreach (Match matches in ieRegex.Matches(page))
						{
							string block = matches.Value.Replace("<%" + field.Name + "%>", "").Replace("<%/" + field.Name + "%>", "");

							string replaceblock = "";
							foreach (var data1 in tval)
							{
								// The key is replaced first, so an inner entry named "Key" never
								// sees its placeholder.
								string tblock = block.Replace("<%==Key%>", WebUtility.HtmlEncode(data1.Key));
								foreach (var data2 in data1.Value)
									tblock = tblock.Replace("<%==" + data2.Key + "%>", WebUtility.HtmlEncode(data2.Value));
								replaceblock += tblock;
							}

							page = page.Replace(matches.Value, replaceblock);
						}
					}
				}
				else
                {
					// A null field blanks only its "<%=name%>" tag; block tags for that field are
					// left in the page.
					page = page.Replace("<%=" + field.Name + "%>", "");
				}
			}
			// Bracketed tags run after all field values are inserted, so tags inside a value's
			// text are also transformed.
			page = AddMarkup(page);

			return page;
		}

		private string AddMarkup(string text)
		{
			// Group 2 is the tag name and group 3 the enclosed text, matched lazily up to the
			// first closing tag with the same name. Unregistered names fall back to the "*"
			// modifier, and with neither, the tags are stripped and the text is kept.
			Regex ieRegex = new Regex(@"(\[([^\[\]]*[^\[\]]*)\])([^\2]*?)(\[\/\2\])");
			foreach (Match matches in ieRegex.Matches(text))
			{
				string key = matches.Groups[2].Value;
				string msg = matches.Groups[3].Value;

				if (_modifiers.ContainsKey(key))
				{
					msg = _modifiers[key].Invoke(key, msg);
				}
				else if (_modifiers.ContainsKey("*"))
				{
					msg = _modifiers["*"].Invoke(key, msg);
				}

				text = text.Replace(matches.Value, msg);
			}

			return text;
		}

		public string GetPage(string path)
		{
			// Resource names use dots, so "pages/home.html" is looked up as "pages.home.html". A
			// missing resource gives an empty page rather than an exception.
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
