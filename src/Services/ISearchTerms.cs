/*
 * Supplies a list of search terms for a given context object.
 */
using System.Collections.Generic;

namespace Agilent.CommandExpert.Common.Services
{
	public interface ISearchTerms
	{
		List<string> GetSearchTerms(object context);
	}
}
