/*
 * Implements IMath by forwarding each arithmetic, comparison, bitwise and logical operation, and
 * the LogicImplemented flag, to one GenericMath object shared by every Math instance. Operands and
 * results stay typed as object, so all type handling and conversion is left to GenericMath.
 */
using System;
using Alnotor.DataCollection.DataAccess;
using Alnotor.Tools;

namespace Alnotor.ZalvaVik
{
	internal class Math : IMath
	{
		#region IMath Members
		// Сложение
		public object Add(object left, object right)
		{
			return genMath.Add(left, right);
		}
		// Вычитание
		public object Substract(object left, object right)
		{
			return genMath.Substract(left, right);
		}
		// Умножение
		public object Multiply(object left, object right)
		{
			// Multiply is the only operation that short-circuits: a null on either side yields
			// null without calling GenericMath, while the other operations pass nulls through for
			// GenericMath to handle.
			if (left == null) return null;
			if (right == null) return null;
			return genMath.Multiply(left, right);
		}
		// Деление
		public object Divide(object left, object right)
		{
			return genMath.Divide(left, right);
		}
		// Эквивалентно
		public object Equals(object left, object right)
		{
			// Unlike object.Equals this takes two operands and returns an object, so callers get
			// whatever GenericMath produces rather than a bool.
			return genMath.Equals(left, right);
		}
		// Не эквивалентно
		public object NotEquals(object left, object right)
		{
			return genMath.NotEquals(left, right);
		}
		// Больше
		public object IsGreaterThan(object left, object right)
		{
			return genMath.IsGreaterThan(left, right);
		}
		// Больш или равно
		public object IsGreaterOrEquals(object left, object right)
		{
			return genMath.IsGreaterOrEquals(left, right);
		}
		// Меньше
		public object IsLowerThan(object left, object right)
		{
			return genMath.IsLowerThan(left, right);
		}
		// Меньше или равно
		public object IsLowerOrEquals(object left, object right)
		{
			return genMath.IsLowerOrEquals(left, right);
		}
		// Бинарное или
		public object BinaryOr( object left, object right )
		{
			return genMath.BinaryOr(left, right);
		}
		// Бинарное и
		public object BinaryAnd(object left, object right)
		{
			return genMath.BinaryAnd(left, right);
		}
		// Поддерживается ли?
		public bool LogicImplemented
		{
			get { return genMath.LogicImplemented; }
		}
		// Логическое "И"
		public object LogicalAnd(object left, object right)
		{
			return genMath.LogicalAnd(left, right);
		}
		// Логическое "ИЛИ"
		public object LogicalOr(object left, object right)
		{
			return genMath.LogicalOr(left, right);
		} 
		#endregion

		/// <summary>
		/// Static and created when the type is initialised, so every Math instance delegates to
		/// this same object.
		/// </summary>
		static GenericMath genMath = new GenericMath();
	}
}
