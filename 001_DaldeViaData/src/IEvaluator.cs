namespace DaldeVia.Data
{
	using System;

	/// <summary>
	/// Represents an evaluator for parameters checking in databases
	/// </summary>
	public interface IEvaluator
	{
		/// <summary>
		/// Checks a given field
		/// </summary>
		/// <param name="field"></param>
		/// <returns></returns>
		bool checkField(IDataField field);

		/// <summary>
		/// Checks a given entry
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		bool checkEntry(IDataEntry entry);
	}

	/// <summary>
	/// Encapsulates a generic functionnality for object comparaison
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class GenericEvaluator<T> : MarshalByRefObject, IEvaluator
	{
		/// <summary>
		/// Stores limit
		/// </summary>
		protected T limit;

		/// <summary>
		/// Stores check mode
		/// </summary>
		protected CheckMode chkMode;

		/// <summary>
		/// Stores subject element
		/// </summary>
		protected ParamToCheck whatToCheck;

		/// <summary>
		/// For strings
		/// </summary>
		protected string _stringParam;




		/// <summary>
		/// Creates a new instance
		/// </summary>
		/// <param name="Limit"></param>
		/// <param name="stringParam"></param>
		/// <param name="checkMode"></param>
		/// <param name="paramToCheck"></param>
		public GenericEvaluator(T Limit, string stringParam, CheckMode checkMode, ParamToCheck paramToCheck)
		{
			_stringParam = stringParam;
			limit = Limit;
			chkMode = checkMode;
			whatToCheck = paramToCheck;
		}

		/// <summary>
		/// Checks a given field
		/// </summary>
		/// <param name="field"></param>
		/// <returns></returns>
		public virtual bool checkField(IDataField field){
			switch (chkMode)
			{
				case CheckMode.CheckFieldNull:
					// A field counts as null when its value stream is empty. Every other mode
					// returns false here.
					return (field.ValueStream.Length == 0);
				case CheckMode.CheckFieldNotNull:
					return (field.ValueStream.Length != 0);
				default:
					return false;
			}
		}

		/// <summary>
		/// Checks a given entry
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		public virtual bool checkEntry(IDataEntry entry)
		{
			int r = 0;
			try
			{
				// r starts as the parameter compared with the entry and is negated below. Unknown
				// targets return false before the mode is applied. String comparison uses
				// CompareTo, which is culture-sensitive.
				switch(whatToCheck){
					default:
						return false;
					case ParamToCheck.EntryName:
						if (_stringParam == null || _stringParam == "") {
							// An empty or null parameter gives r = -1. After negation this passes
							// only NotEqual, Superior and SuperiorStrict. The same holds for
							// FieldExists and PropertyExists.
							r = -1;
						}
						else
							r = _stringParam.CompareTo(entry.Name);
						break;
					// An existing field gives 0, which counts as equal. A missing field gives 1,
					// which becomes -1 after negation.
					case ParamToCheck.FieldExists:
						if (_stringParam == null || _stringParam == "")
						{
							r = -1;
						}
						else r = (entry.FieldExists(_stringParam) ? 0 : 1);
						break;
					case ParamToCheck.EntryValueField_Value:
						// Always true for StringEvaluator, which passes a null limit. The value is
						// then compared with the string parameter; with an empty parameter only an
						// empty value compares equal and any other value gives 1 after negation.
						// Never true for a value-type T.
						if (limit == null)
						{
							if (_stringParam == null || _stringParam == "")
								r = entry.ValueField.Value == "" ? 0 : -1;
							else
								r = _stringParam.CompareTo(entry.ValueField.Value);
						}
						else
							r = ((IComparable)limit).CompareTo(entry.ValueField.getValue<T>());
						break;
					case ParamToCheck.PropertyExists:
						if (_stringParam == null || _stringParam == "")
						{
							r = -1;
						}
						else r = (entry.PropertyExists(_stringParam) ? 0 : 1);
						break;
				}
			}
			catch
			{
				return false;
			}
			// After negation, r has the sign of the entry value against the parameter, so Inferior
			// means entry ≤ parameter. Example: limit 10 and value 7 give 10.CompareTo(7) > 0, so
			// r < 0 and CheckInferior passes.
			r = -r;
			switch (chkMode)
			{
				case CheckMode.CheckEqual:
					return r == 0;
				case CheckMode.CheckInferior:
					return r <= 0;
				case CheckMode.CheckInferiorStrict:
					return r < 0;
				case CheckMode.CheckNotEqual:
					return r != 0;
				case CheckMode.CheckSuperior:
					return r >= 0;
				case CheckMode.CheckSuperiorStrict:
					return r > 0;
				default:
					return false;
			}
		}
	}

	/// <summary>
	/// Provides functionalities for parameter checking
	/// </summary>
	public class StringEvaluator: GenericEvaluator< string >
	{
		/// <summary>
		/// Creates a new instance with the given paramters
		/// </summary>
		/// <param name="stringValue">String Value</param>
		/// <param name="checkMode">Check mode</param>
		/// <param name="paramToCheck">Parameter to check</param>
		public StringEvaluator(string stringValue, CheckMode checkMode, ParamToCheck paramToCheck) : base(null, stringValue, checkMode, paramToCheck)
		{

		}
	}
}
