/*
 * Turns a DataTable into strongly typed rows so DevExtreme's DataSourceLoader can filter, sort,
 * group and page them. Load builds a key from the chosen columns. The first request for a key
 * emits a sealed class with one property per column, plus a compiled lambda that copies a DataRow
 * into a new instance, and stores both in a shared ConcurrentDictionary for later requests with
 * the same key. Load then invokes the generic LoadTyped through reflection, which feeds mapped
 * rows lazily into DataSourceLoader. Columns listed in the table's virtual date mapping are filled
 * from another column's date, rendered by period in GetVirtualValue with a per-call cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;

namespace TelleNo.Architecture.Web.Controllers
{
	/// <summary>
	/// Cria uma classe tipada igual para cada estrutura de colunas (resultSetStructure).
	/// No primeiro carregamento esse tipo é gerado; nos seguintes só é reutilizado.
	/// </summary>
	internal static class DynamicDataTableLoader
	{
		/// <summary>
		/// Run-only access makes the assembly non-collectible, so every emitted row type stays
		/// loaded for the life of the process.
		/// </summary>
		private static readonly AssemblyBuilder Assembly = AssemblyBuilder.DefineDynamicAssembly(
			new AssemblyName("TelleNo.DynamicPivotRows"), AssemblyBuilderAccess.Run);

		private static readonly ModuleBuilder Module = Assembly.DefineDynamicModule("Rows");

		/// <summary>
		/// GetOrAdd may run its factory more than once under contention; only one schema is stored,
		/// so a spare type can be emitted and never used.
		/// </summary>
		private static readonly ConcurrentDictionary<string, RuntimeSchema> Schemas = new ConcurrentDictionary<string, RuntimeSchema>();

		/// <summary>
		/// Incremented with Interlocked so each emitted type gets a distinct name within the
		/// module, such as PivotRow_1 and then PivotRow_2.
		/// </summary>
		private static int _typeSequence;

		/// <summary>
		/// Open generic definition, closed over each emitted row type inside Load.
		/// </summary>
		private static readonly MethodInfo LoadTypedMethod = typeof(DynamicDataTableLoader).GetMethod(nameof(LoadTyped), BindingFlags.Static | BindingFlags.NonPublic);

		public static object Load(DataTable table, DataColumn[] columns, DataSourceLoadOptionsBase options)
		{
			string schemaKey = CreateSchemaKey(table, columns);
			RuntimeSchema schema = Schemas.GetOrAdd(schemaKey, _ => CreateSchema(table, columns));

			// The row type exists only at run time, so LoadTyped is closed and invoked by
			// reflection; exceptions from it surface wrapped in TargetInvocationException.
			return LoadTypedMethod.MakeGenericMethod(schema.RowType).Invoke(null, new object[] {
				table,
				schema.MapRow,
				schema.VirtualFieldCount,
				options
			});
		}

		private static LoadResult LoadTyped<TRow>(DataTable table, Func<Dictionary<object, string>[], DataRow, object> mapRow, int virtualFieldCount, DataSourceLoadOptionsBase options)
		{
			// One label cache per virtual column, in the order CreateSchema numbered them, created
			// fresh for each Load call so labels are shared only across rows of that call.
			Dictionary<object, string>[] virtualValueCaches = Enumerable
				.Range(0, virtualFieldCount)
				.Select(_ => new Dictionary<object, string>())
				.ToArray();

			// Rows is lazy, so mapping happens while DataSourceLoader enumerates.
			return DataSourceLoader.Load(Rows(), options);

			IEnumerable<TRow> Rows()
			{
				foreach (DataRow row in table.Rows)
					yield return (TRow)mapRow(virtualValueCaches, row);
			}
		}

		private static RuntimeSchema CreateSchema(DataTable table, DataColumn[] columns)
		{
			string typeName = $"PivotRow_{Interlocked.Increment(ref _typeSequence)}";
			TypeBuilder typeBuilder = Module.DefineType(
				typeName,
				TypeAttributes.Class | TypeAttributes.Public | TypeAttributes.Sealed);

			List<(DataColumn Column, PropertyBuilder Property, Type StorageType)> columnBindings = new List<(DataColumn, PropertyBuilder, Type)>();
			foreach (DataColumn column in columns)
			{
				Type storageType = column.DataType;
				// A non-nullable value type is widened so a DBNull cell can become null instead of
				// zero; for example, an int column gets an int? property, while string stays as
				// is.
				if (storageType.IsValueType && Nullable.GetUnderlyingType(storageType) == null)
					storageType = typeof(Nullable<>).MakeGenericType(storageType);

				// Backing fields and accessors are named by position, so any column name works;
				// only the property carries the real column name, which is what DataSourceLoader
				// field paths match.
				FieldBuilder field = typeBuilder.DefineField($"_f{columnBindings.Count}", storageType, FieldAttributes.Public);
				PropertyBuilder property = typeBuilder.DefineProperty(column.ColumnName, PropertyAttributes.None, storageType, null);

				MethodBuilder getter = typeBuilder.DefineMethod(
					$"get_f{columnBindings.Count}",
					MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
					storageType,
					Type.EmptyTypes);

				ILGenerator getIl = getter.GetILGenerator();
				// Getter body: load this, read the field, return it.
				getIl.Emit(OpCodes.Ldarg_0);
				getIl.Emit(OpCodes.Ldfld, field);
				getIl.Emit(OpCodes.Ret);

				MethodBuilder setter = typeBuilder.DefineMethod(
					$"set_f{columnBindings.Count}",
					MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
					null,
					new[] { storageType });

				ILGenerator setIl = setter.GetILGenerator();
				// Setter body: load this and the incoming value, store it in the field.
				setIl.Emit(OpCodes.Ldarg_0);
				setIl.Emit(OpCodes.Ldarg_1);
				setIl.Emit(OpCodes.Stfld, field);
				setIl.Emit(OpCodes.Ret);

				property.SetGetMethod(getter);
				property.SetSetMethod(setter);

				columnBindings.Add((column, property, storageType));
			}

			// Finishes the type; it can be reflected and instantiated only after this call.
			Type rowType = typeBuilder.CreateType();
			ParameterExpression virtualValueCaches = Expression.Parameter(typeof(Dictionary<object, string>[]), "virtualValueCaches");
			ParameterExpression row = Expression.Parameter(typeof(DataRow), "row");
			NewExpression newExpression = Expression.New(rowType);
			List<MemberBinding> bindings = new List<MemberBinding>(columnBindings.Count);
			// The int indexer of DataRow, so cells are read by ordinal rather than by name.
			PropertyInfo rowIndexProperty = typeof(DataRow).GetProperty("Item", new[] { typeof(int) });
			Dictionary<string, (string PeriodColumn, string Format)> virtualFields =
				table.ExtendedProperties["TelleNo.CamposDataVirtuais"] as Dictionary<string, (string, string)>;
			int virtualFieldIndex = 0;

			foreach ((DataColumn column, PropertyBuilder _, Type storageType) in columnBindings)
			{
				PropertyInfo targetProperty = rowType.GetProperty(column.ColumnName);
				(string PeriodColumn, string Format) virtualField = default;
				// A column counts as virtual only when it is mapped and its period column exists
				// in the table; otherwise it reads its own cell.
				bool hasVirtualField = virtualFields != null &&
					virtualFields.TryGetValue(column.ColumnName, out virtualField) &&
					table.Columns.Contains(virtualField.PeriodColumn);
				int rawColumnIndex = hasVirtualField
					? table.Columns[virtualField.PeriodColumn].Ordinal
					: column.Ordinal;
				Expression rawValue = Expression.Property(row, rowIndexProperty, Expression.Constant(rawColumnIndex));
				// DBNull.Value is a singleton, so a reference comparison detects it.
				Expression isDbNull = Expression.ReferenceEqual(rawValue, Expression.Constant(DBNull.Value, typeof(object)));
				Expression convertedValue;

				if (hasVirtualField)
				{
					// Each virtual column takes the next cache index; the final count becomes
					// VirtualFieldCount, which sizes the cache array in LoadTyped.
					convertedValue = Expression.Call(
						typeof(DynamicDataTableLoader),
						nameof(GetVirtualValue),
						Type.EmptyTypes,
						virtualValueCaches,
						Expression.Constant(virtualFieldIndex++),
						rawValue,
						Expression.Constant(virtualField.Format));
				}
				else
				{
					convertedValue = Expression.Convert(rawValue, storageType);
				}

				// The conditional evaluates only the chosen branch, so DBNull cells get the
				// default (null for nullable and reference types) and never reach Convert or
				// GetVirtualValue.
				Expression value = Expression.Condition(isDbNull, Expression.Default(storageType), convertedValue);
				bindings.Add(Expression.Bind(targetProperty, value));
			}

			MemberInitExpression memberInit = Expression.MemberInit(newExpression, bindings);
			// The compiled lambda boxes each new row as object so one delegate type serves every
			// schema.
			Func<Dictionary<object, string>[], DataRow, object> mapRow = Expression.Lambda<Func<Dictionary<object, string>[], DataRow, object>>(
				Expression.Convert(memberInit, typeof(object)),
				virtualValueCaches,
				row).Compile();
			return new RuntimeSchema(rowType, mapRow, virtualFieldIndex);
		}

		/// <summary>
		/// Returns the cached label when this raw value was already seen in the current call. A
		/// non-DateTime value is parsed with the current culture, and an unparsable one yields an
		/// empty string that is not cached. The period name is trimmed and compared in lower case;
		/// for month 5, "trimestre" gives (5-1)/3+1 = 2, "bimestre" gives 4/2+1 = 3 and "semestre"
		/// gives 1. An unknown period yields an empty string, which is cached.
		/// </summary>
		public static string GetVirtualValue(Dictionary<object, string>[] caches, int cacheIndex, object rawValue, string period)
		{
			Dictionary<object, string> cache = caches[cacheIndex];
			if (cache.TryGetValue(rawValue, out string? cached))
				return cached;

			if (rawValue is not DateTime date && !DateTime.TryParse(rawValue?.ToString(), out date))
				return string.Empty;

			string value = (period ?? string.Empty).Trim().ToLowerInvariant() switch
			{
				"ano" => date.Year.ToString(),
				"mês" => date.Month.ToString("00") + "-" + date.ToString("MMMM", new CultureInfo("pt-BR")),
				"dia" => date.Day.ToString(),
				"ano/mês" => date.ToString("yyyy/MM") + "-" + date.ToString("MMMM", new CultureInfo("pt-BR")),
				"trimestre" => ((date.Month - 1) / 3 + 1).ToString(),
				"quadrimestre" => ((date.Month - 1) / 4 + 1).ToString(),
				"semestre" => ((date.Month - 1) / 6 + 1).ToString(),
				"bimestre" => ((date.Month - 1) / 2 + 1).ToString(),
				"dia da semana" => date.ToString("dddd", new CultureInfo("pt-BR")),
				"data" => date.ToString("dd/MM/yyyy"),
				"hora" => date.ToString("HH"),
				_ => string.Empty
			};

			cache[rawValue] = value;
			return value;
		}

		/// <summary>
		/// Two tables share a type only when column names, types, positions and virtual field
		/// mappings (with their period column's position) match in order, since the mapper reads
		/// cells by position; unit separator and record separator keep names from colliding.
		/// </summary>
		private static string CreateSchemaKey(DataTable table, IEnumerable<DataColumn> columns)
		{
			System.Text.StringBuilder key = new System.Text.StringBuilder();
			Dictionary<string, (string PeriodColumn, string Format)> virtualFields =
				table.ExtendedProperties["TelleNo.CamposDataVirtuais"] as Dictionary<string, (string, string)>;

			foreach (DataColumn column in columns)
			{
				key.Append(column.ColumnName).Append('\u001F')
				   .Append(column.DataType.AssemblyQualifiedName).Append('\u001F')
				   .Append(column.Ordinal).Append('\u001E');

				// Appends -1 when the period column is absent, so such a table gets a different
				// key from one that has it, in line with the hasVirtualField test in CreateSchema.
				if (virtualFields != null && virtualFields.TryGetValue(column.ColumnName, out (string PeriodColumn, string Format) virtualField))
					key.Append(virtualField.PeriodColumn).Append('\u001F')
					   .Append(virtualField.Format).Append('\u001F')
					   .Append(table.Columns.Contains(virtualField.PeriodColumn) ? table.Columns[virtualField.PeriodColumn].Ordinal : -1).Append('\u001E');
			}

			return key.ToString();
		}

		/// <summary>
		/// Everything generated once per key: the row type, its mapper and the number of virtual
		/// caches the mapper indexes.
		/// </summary>
		private sealed record RuntimeSchema(Type RowType, Func<Dictionary<object, string>[], DataRow, object> MapRow, int VirtualFieldCount);
	}
}
