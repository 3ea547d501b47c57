// Stand-in for the application's utility libraries: value formatting and the arithmetic used by
// template expressions.
using System;
using System.Globalization;
using Alnotor.Data;

namespace Alnotor.Data
{
	public static class Convertion
	{
		/// <summary>
		/// The value as text in the current culture; null stays null.
		/// </summary>
		public static string ToString(object value)
		{
			return value == null ? null : Convert.ToString(value, CultureInfo.CurrentCulture);
		}
	}
}

namespace Alnotor.DataCollection.DataAccess
{
	public interface IMath
	{
		object Add(object left, object right);
		object Substract(object left, object right);
		object Multiply(object left, object right);
		object Divide(object left, object right);
		object Equals(object left, object right);
		object NotEquals(object left, object right);
		object IsGreaterThan(object left, object right);
		object IsGreaterOrEquals(object left, object right);
		object IsLowerThan(object left, object right);
		object IsLowerOrEquals(object left, object right);
		object BinaryOr(object left, object right);
		object BinaryAnd(object left, object right);
		bool LogicImplemented { get; }
		object LogicalAnd(object left, object right);
		object LogicalOr(object left, object right);
	}
}

namespace Alnotor.Tools
{
	/// <summary>
	/// Arithmetic and comparisons on numbers (decimal), bit operations on integers, logic on booleans.
	/// </summary>
	public class GenericMath
	{
		public object Add(object left, object right)
		{
			return Number(left) + Number(right);
		}

		public object Substract(object left, object right)
		{
			return Number(left) - Number(right);
		}

		public object Multiply(object left, object right)
		{
			return Number(left) * Number(right);
		}

		public object Divide(object left, object right)
		{
			return Number(left) / Number(right);
		}

		public new object Equals(object left, object right)
		{
			decimal l, r;
			if (decimal.TryParse(Convertion.ToString(left), NumberStyles.Number, CultureInfo.CurrentCulture, out l)
				&& decimal.TryParse(Convertion.ToString(right), NumberStyles.Number, CultureInfo.CurrentCulture, out r)) return l == r;
			return object.Equals(left, right);
		}

		public object NotEquals(object left, object right)
		{
			return !(bool)Equals(left, right);
		}

		public object IsGreaterThan(object left, object right)
		{
			return Number(left) > Number(right);
		}

		public object IsGreaterOrEquals(object left, object right)
		{
			return Number(left) >= Number(right);
		}

		public object IsLowerThan(object left, object right)
		{
			return Number(left) < Number(right);
		}

		public object IsLowerOrEquals(object left, object right)
		{
			return Number(left) <= Number(right);
		}

		public object BinaryOr(object left, object right)
		{
			return Convert.ToInt64(left, CultureInfo.CurrentCulture) | Convert.ToInt64(right, CultureInfo.CurrentCulture);
		}

		public object BinaryAnd(object left, object right)
		{
			return Convert.ToInt64(left, CultureInfo.CurrentCulture) & Convert.ToInt64(right, CultureInfo.CurrentCulture);
		}

		public bool LogicImplemented
		{
			get { return true; }
		}

		public object LogicalAnd(object left, object right)
		{
			return Convert.ToBoolean(left, CultureInfo.CurrentCulture) && Convert.ToBoolean(right, CultureInfo.CurrentCulture);
		}

		public object LogicalOr(object left, object right)
		{
			return Convert.ToBoolean(left, CultureInfo.CurrentCulture) || Convert.ToBoolean(right, CultureInfo.CurrentCulture);
		}

		private static decimal Number(object value)
		{
			return Convert.ToDecimal(value, CultureInfo.CurrentCulture);
		}

	}
}
