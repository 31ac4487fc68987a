using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Agilent.CommandExpert.Common.Services
{
	public static class ServiceSearchHTML
	{
		public const string CSS = 
							@"
									.hl {background-color:#ff0;font-weight:bold;}
									";

		/// <summary>
		/// Wraps each term in a span of class "hl", which CSS styles, then strips the span again
		/// wherever it landed inside a tag or a character entity.
		/// </summary>
		public static string ShowSearchResults(string html, List<string> searchTerms)
		{
			if(string.IsNullOrEmpty(html)){return html;}
			
			// A null term list throws here; an empty one returns the text unchanged.
			if(searchTerms.Count == 0){return html;}
			
			foreach(string searchTerm in searchTerms)
			{
				//escape the search term if it has special characters
				string escapedTerm = Regex.Escape(searchTerm);

				// Regex.Escape makes each term match literally, so "a.b" matches no other text.
				Regex regex = new Regex(
					@"(" + escapedTerm + @")", 
					RegexOptions.Singleline | RegexOptions.IgnoreCase
					);

				//Highlight all search terms in html
				html = regex.Replace(html, "<span class=\"hl\">" + @"$1" + "</span>");

				//clean up if search term is inside a tag; like "<img title="stateful">"
				int saveLength;

				//do it until no new instance of the searchTerm
				//is found inside a tag
				do
				{
					// Each pass unwraps at most one match per tag, so the loop repeats until the
					// length stops changing.
					saveLength = html.Length;
					Regex tagRegex = new Regex(
						@"(<[^>]*?)<span class=""hl"">(" + escapedTerm + @")</span>(.*?>)", 
						RegexOptions.Singleline | RegexOptions.IgnoreCase
						);
					html = tagRegex.Replace(html, @"$1$2$3");

					// Likewise inside a character entity; like "&amp;"
					Regex entityRegex = new Regex(
						@"(&#?[a-zA-Z0-9]*)<span class=""hl"">(" + escapedTerm + @")</span>([a-zA-Z0-9]*;)", 
						RegexOptions.Singleline | RegexOptions.IgnoreCase
						);
					html = entityRegex.Replace(html, @"$1$2$3");
				}
				while(html.Length != saveLength);
			}

			return html;
		}
	}
}
