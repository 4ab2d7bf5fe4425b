/*
 * Represents a three-state boolean (true, false or an unset default) held in one integer, which
 * can be parsed from text and converted implicitly from bool.
 */
using System;
using System.ComponentModel;

namespace EvnoLix
{
	[TypeConverter(typeof(RTEBooleanValueConverter))]
	public struct RTEBooleanValue
	{
		/// <summary>
		/// 0 means default, 1 true and -1 false, so a zero-initialized instance equals Default.
		/// </summary>
		private int intVal;

		private RTEBooleanValue(string val)
		{
			this.intVal=0;
		}

		public RTEBooleanValue(bool val)
		{
			if(val)
				this.intVal=1;
			else
				this.intVal=-1;
		}

		public static readonly RTEBooleanValue Default=new RTEBooleanValue((string)null);
		public static readonly RTEBooleanValue True=new RTEBooleanValue(true);
		public static readonly RTEBooleanValue False=new RTEBooleanValue(false);

		/// <summary>
		/// The match ignores case, so "TRUE" yields True, while null or any other text such as
		/// "yes" yields Default.
		/// </summary>
		public static RTEBooleanValue ConvertFrom(string str)
		{
			if(str==null)return RTEBooleanValue.Default;
			switch(str.ToLower())
			{
				case "true": return True;
				case "false": return False;
                default: return Default;
			}
		}

		public bool IsDefault{
			get{
				return this.intVal==0;
			}
		}

		public bool IsTrue{
			get{
				return this.intVal==1;
			}
		}

		public bool IsFalse{
			get{
				return this.intVal==-1;
			}
		}

		public override string ToString()
		{
			if(IsTrue)return "True";
			if(IsFalse)return "False";
			return "Default";
		}

		public override int GetHashCode()
		{
			return intVal;
		}

		/// <summary>
		/// Only another RTEBooleanValue with the same state counts as equal, which matches
		/// GetHashCode returning that same state.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(!(obj is RTEBooleanValue))return false;
			return this.intVal==((RTEBooleanValue)obj).intVal;
		}


		
		public static implicit operator RTEBooleanValue(bool val)
		{
			if(val==false)return False;
			return True;
		}
		
	}
}
