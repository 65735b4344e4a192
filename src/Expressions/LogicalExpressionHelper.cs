using System;
using System.Text.RegularExpressions;
using System.Reflection;

namespace Zaldaza.Expressions
{
	/// <summary>
	/// Méthodes et propriétés pour l'utilisation de filtre d'evenements
	/// </summary>
	internal static class LogicalExpressionHelper
	{
		/// <summary>
		/// Bibliothèque de methodes disponibles a l'utilisation sur les objets intervenant dans les filtres
		/// </summary>
		private static readonly MethodInfo dateAddDaysMethod = typeof(LogicalExpressionHelper).GetMethod("DateAddDays");
		/// <summary>
		/// Each lookup is by method name, so renaming a target method makes its field null without
		/// any compile error.
		/// </summary>
		private static readonly MethodInfo dateSubstractDaysMethod = typeof(LogicalExpressionHelper).GetMethod("DateSubstractDays");
		private static readonly MethodInfo stringIsMatchMethod = typeof(LogicalExpressionHelper).GetMethod("StringIsMatch");
		private static readonly MethodInfo stringIsLikeMethod = typeof(LogicalExpressionHelper).GetMethod("StringIsLike");
		private static readonly MethodInfo stringIsUnderMethod = typeof(LogicalExpressionHelper).GetMethod("StringIsUnder");
		private static readonly MethodInfo dateGetDateMethod = typeof(LogicalExpressionHelper).GetMethod("DateGetDate");
		/// <summary>
		/// ChangeType is generic, so this is an open definition that needs MakeGenericMethod before
		/// it can be invoked.
		/// </summary>
		private static readonly MethodInfo changeTypeMethod = typeof(LogicalExpressionHelper).GetMethod("ChangeType");

		/// <summary>
		/// Méthode de conversion de type
		/// </summary>
		public static MethodInfo ChangeTypeMethod { get { return changeTypeMethod; } }

		/// <summary>
		/// Méthode pour ajouter des jours à une dâte
		/// </summary>
		public static MethodInfo DateAddDaysMethod { get { return dateAddDaysMethod; } }

		/// <summary>
		/// Méthode pour soustraire des jours à une dâte
		/// </summary>
		public static MethodInfo DateSubstractDaysMethod { get { return dateSubstractDaysMethod; } }

		/// <summary>
		/// Méthode pour vérifier le format d'une chaine avec une règle
		/// </summary>
        public static MethodInfo StringIsMatchMethod { get { return stringIsMatchMethod; } }

		/// <summary>
		/// Méthode pour vérifier le format d'une chaine avec une expression régulière
		/// </summary>
        public static MethodInfo StringIsLikeMethod { get { return stringIsLikeMethod; } }

		/// <summary>
		/// Méthode pour vérifier si une chaine est sous une autre chaine (multiligne)
		/// </summary>
        public static MethodInfo StringIsUnderMethod { get { return stringIsUnderMethod; } }

		/// <summary>
		/// Méthode pour obtenir la date courante
		/// </summary>
        public static MethodInfo DateGetDateMethod { get { return dateGetDateMethod; } }

		/// <summary>
		/// Retourne la date et l'heure courantes
		/// </summary>
		public static DateTime DateGetDate()
		{
			// This is local time, not UTC, and it is read again on every call.
			return DateTime.Now;
		}

		/// <summary>
		/// Ajoute x jours à une date
		/// </summary>
		public static DateTime DateAddDays(DateTime source, long days)
		{
			// The long is widened to double. A result outside the DateTime range throws
			// ArgumentOutOfRangeException.
			return source.AddDays(days);
		}

		/// <summary>
		/// Soustrait x jours à une date
		/// </summary>
		public static DateTime DateSubstractDays(DateTime source, long days)
		{
			// Negating days makes DateSubstractDays(d, n) equal to DateAddDays(d, -n).
			return source.AddDays(-days);
		}

		/// <summary>
		/// Vérifie le format d'une chaine avec une règle
		/// </summary>
		/// <param name="input">Chaine d'entrée comparée</param>
		/// <param name="pattern">Expression régulière</param>
		/// <returns>Vrai si la chaine est traitée par l'expression</returns>
        public static bool StringIsMatch(string input, string pattern)
        {
			// This is the same test as StringIsLike. The pattern is not anchored, so it matches
			// anywhere in input, ignoring case.
			return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
        }

		/// <summary>
		/// Vérifie le format d'une chaine avec une expression régulière
		/// </summary>
		/// <param name="input">Chaine d'entrée comparée</param>
		/// <param name="pattern">Expression régulière</param>
		/// <returns>Vrai si la chaine est traitée par l'expression</returns>
        public static bool StringIsLike(string input, string pattern)
        {
			return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
        }

		/// <summary>
		/// Méthode de conversion de type ChangeType<System.DateTime>(objet)
		/// </summary>
		/// <typeparam name="T">Nom du type ciblé</typeparam>
		/// <param name="value">Valeur</param>
		public static T ChangeType<T>(Object value)
		{
			// A null value gives default(T), for example 0 for int. Otherwise the value must be
			// IConvertible, and string parsing follows the current culture.
			return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T));
		}

		/// <summary>
		/// Est-ce que l'input commence par la cible (délimité par ; ou par retour chariot)
		/// </summary>
		/// <param name="input">Chaine d'entrée comparée</param>
		/// <param name="target">Estimé sous la valeur cible</param>
		/// <returns>Vrai si la chaine est traitée par l'expression</returns>
        public static bool StringIsUnder(string input, string target)
        {
			// Only input parts are trimmed, so a target part " b" taken from "a; b" keeps its
			// leading space. An empty target part, for example from a trailing ';', starts every
			// string, so the result is then true.
			var inputParts = input.Split(new char[] { ';', '\n' });
			var targets = target.Split(new char[] { ';', '\n' });

			foreach (var targetPart in targets)
			{
				foreach (var inputPart in inputParts)
				{
					// Example: input "Ops;Dev\nSales" with target "dev" gives true, because "Dev"
					// starts with "DEV" ignoring case.
					if (inputPart.Trim().ToUpperInvariant().StartsWith(targetPart.ToUpperInvariant(), StringComparison.CurrentCultureIgnoreCase))
						return true;
				}
			}

			return false;
        }
	}
}
