using System;
using System.Security.Cryptography;

namespace ExpertsServer
{
    /// <summary> The class represents domain information record
	/// from DomainSecurity section of Certificates file.
	/// </summary>
	public class TDomains
	{
		/// <summary>
		/// Original value of "Domains" attribute of "DomainSecurity" node
		/// </summary>
		public string Value;

		private string[] AllowedList;
		private string[] DeniedList;

		/// <summary>
		/// Splits the comma-separated list into allowed names and, for entries starting with "-",
		/// denied names with the dash removed. pDomains must not be null.
		/// </summary>
		public TDomains(string pDomains)
		{
			Value = pDomains;

			AllowedList = null;
			DeniedList = null;
				
			// Entries are not trimmed. For "a.b,-a.b.c" AllowedList is {"a.b"} and DeniedList is
			// {"a.b.c"}. An empty Value leaves both lists null, which means no restriction.
			if(Value.Length > 0)
			{
				string[] Parts = Value.Split(',');
				int p_Count = Parts.Length, v_Count = p_Count;

				// Count of negative parts

				int n_Count = 0;
				
				for(int i = 0; i < p_Count; i++)
				{
					if(Parts[i].StartsWith("-"))
						n_Count++;
				}

				// Count of positive parts

				v_Count -= n_Count;
				
				// The first pass sizes the arrays so the second pass fills them exactly. A kind
				// with no entries stays null, and the checks read null as "no restriction of this
				// kind".
				if(v_Count > 0)
					AllowedList = new string[v_Count];
				
				if(n_Count > 0)
					DeniedList = new string[n_Count];
				
				v_Count = 0;
				n_Count = 0;
				
				for(int j = 0; j < p_Count; j++)
				{
					if(!Parts[j].StartsWith("-"))
					{
						AllowedList[v_Count] = Parts[j];
						v_Count++;
					}
					else
					{
						DeniedList[n_Count] = Parts[j].Substring(1);
						n_Count++;
					}
				}
			}

		}

		/// <summary>
		/// Checks if 'Domains' description is lucky to the fact,
		/// including check in Value as Non-Recursive Domains description,
		/// if 'flCheckExactly' is set to 'true'.
		/// </summary>
		/// <param name="Domains"></param>
		/// <returns></returns>
		public bool CheckAccess(string Domains, bool flCheckExactly)
		{
			if(AllowedList == null && DeniedList == null)
				return true;
			else
			{
				bool Allowed = true;
				int i;
				string Parent;

				if(AllowedList != null)
				{

					Allowed = false;
					Parent = Domains;

					// Tries the full name, then shorter prefixes made by dropping the last
					// dot-separated label: "a.b.c", then "a.b", then "a". With flCheckExactly only
					// the full name is tried. Running out of dots without a match denies at once.
					while(true)
					{
						int Count = this.AllowedList.Length;
						
						for(int j = 0; j < Count; j++)
							if(Parent.Equals(this.AllowedList[j]))
							{
								Allowed = true;

								break;
							}

						if(Allowed || flCheckExactly)
							break;

						i = Parent.LastIndexOf(".");
						
						if(i <= 0)
							return false;
						
						Parent = Parent.Substring(0, i);
					}
				}
				
				// A denied match on the name or any of its prefixes wins over an allowed match.
				if(DeniedList == null)
					return Allowed;
				else
				{
					Parent = Domains;

					while(true)
					{
						int Count = this.DeniedList.Length;
						
						for(int j = 0; j < Count; j++)
							if(Parent.Equals(this.DeniedList[j]))
									return false;

						if(flCheckExactly)
							return Allowed;

						i = Parent.LastIndexOf(".");
						
						if(i <= 0)
							return Allowed;
						
						Parent = Parent.Substring(0, i);
					}
				}
			}
		}

		/// <summary>
		/// Checks, if subdomain is described by 'Domains',
		/// including exact match of 'Value' with 'Domains' in the process.
		/// Only allowed subdomains are considered.
		/// </summary>
		/// <param name="Domains"></param>
		/// <returns>true/false</returns>
		public bool CheckAccess(TDomains Domains, bool flCheckExactly)
		{
			if(AllowedList == null && DeniedList == null)
				return true;
			else
			{
				// Only the other side's allowed entries are tested, and its denied entries are
				// ignored. With no allowed entries, nothing can pass.
				if(Domains.AllowedList == null)
					return false;
				
				bool Allowed = false;
				int AListLength = Domains.AllowedList.Length;
				
				// The check succeeds at the first entry that passes this object's lists. An entry
				// that hits the denied list before then fails the whole check.
				for(int i = 0; i < AListLength; i++)
				{
					Allowed = true;
				
					string CurSubDomain = Domains.AllowedList[i];
				
					if(this.AllowedList != null)
					{
						Allowed = false;
						string Parent = CurSubDomain;

						while(true)
						{
							int Count = this.AllowedList.Length;
							int j;
						
							for(j = 0; j < Count; j++)
								if(Parent.Equals(this.AllowedList[j]))
								{
									Allowed = true;

									break;
								}

							if(Allowed || flCheckExactly)
								break;

							j = Parent.LastIndexOf(".");
						
							if(j <= 0)
								break;
						
							Parent = Parent.Substring(0, j);
						}
					}
				
					if(this.DeniedList != null)
					{
						string Parent = CurSubDomain;

						while(true)
						{
							int Count = this.DeniedList.Length;
							int j;
						
							for(j = 0; j < Count; j++)
								if(Parent.Equals(this.DeniedList[j]))
								{
										return false;
								}

							if(flCheckExactly)
								break;

							j = Parent.LastIndexOf(".");
						
							if(j <= 0)
								break;
						
							Parent = Parent.Substring(0, j);
						}
					}
				
					if(Allowed)
						break;
				}
			
				return Allowed;
			}
		}

		/// <summary>
		/// Access holds if either side covers the other.
		/// </summary>
		public bool CheckMutualAccess(TDomains Domains, bool flCheckExactly)
		{
			return CheckAccess(Domains, flCheckExactly) || Domains.CheckAccess(this, flCheckExactly);
		}
	}
}
