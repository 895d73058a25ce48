/*
 * Serializes arrays of any rank: the stream holds the rank, then each dimension's length, then
 * every element in row-major order through the element type's formatter. For example, int[2,3]
 * writes 2, 2, 3, then [0,0], [0,1], [0,2], [1,0], [1,1], [1,2].
 */
namespace DaldeVia.Data
{
	using System;
	using System.IO;

	public class automatedArrayValueType<T> : AbstractValueType<T>
	{
		Type containedElementType;
		int dimensions;
		Type genericType;
		IDatabaseValueTypable containedTypeFormatter;

		public automatedArrayValueType(
			DatabaseValueTypeManager manager)
		{
			this.genericType = typeof(T);
			containedElementType = genericType.GetElementType();
			dimensions = genericType.GetArrayRank();
			// The element formatter is resolved once here, so the manager must already know the
			// element type.
			containedTypeFormatter = manager.GetTypeDescriptionObject(containedElementType);
		}

		public override T FromStream(IStreamObject Source)
		{
			int dim_count = Source.ReadInt32();

			// A rank below one reads back as default(T), which is null for array types.
			if (dim_count < 1)
			{
				return default(T);
			}

			object[] args = new object[dim_count];
			int[] dimensions_count_real = new int[dim_count];
			Type[] param_types = new Type[dim_count];

			for (int i = 0; i < dim_count; i++)
			{
				param_types[i] = typeof(int);

				args[i] = dimensions_count_real[i] = Source.ReadInt32();
			}

			// An array type has a constructor taking one int per dimension, so the lengths just
			// read become its arguments.
			Array result = (Array)genericType.GetConstructor(param_types).Invoke(args);

			LoadArray(
				Source,
				0,
				dimensions_count_real,
				new int[dim_count],
				result);

			return (T)(object)result;
		}

		void LoadArray(IStreamObject Source,
			int current_dimension,
			int[] dimensions_count_real,
			int[] indices,
			Array result
			)
		{
			// Once every dimension has an index, the next value in the stream fills that cell.
			if (current_dimension == dimensions_count_real.Length)
			{
				result.SetValue(containedTypeFormatter.FromStream_Obj(Source), indices);
			}
			else
			{
				for (int i = 0; i < dimensions_count_real[current_dimension]; i++)
				{
					// The shared indices array is overwritten in place, and the deepest dimension
					// changes fastest, matching the order SaveArray writes.
					indices[current_dimension] = i;

					LoadArray(
						Source,
						current_dimension + 1,
						dimensions_count_real,
						indices,
						result
						);
				}
			}
		}

		public override void ToStream(IStreamObject Target, T value)
		{
			Array save = (Array)(object)value;
			int dim_size = save.Rank;

			Target.WriteInt32(dim_size);

			int[] dimensions_sizes = new int[dim_size];

			for (int i = 0; i < dim_size; i++)
			{
				Target.WriteInt32(dimensions_sizes[i] = save.GetLength(i));
			}

			// SaveArray walks the indices in the same order LoadArray uses, so the two recursions
			// must stay mirrored.
			SaveArray(Target, 0, dimensions_sizes, new int[dim_size], save);
		}

		void SaveArray(IStreamObject Target,
			int current_dimension,
			int[] dimensions_sizes,
			int[] indices,
			Array array
			)
		{
			if(current_dimension == dimensions_sizes.Length)
			{
				containedTypeFormatter.ToStream_Obj(Target, array.GetValue(indices));
			}
			else
			{
				for(int i = 0; i < dimensions_sizes[current_dimension];i++)
				{
					indices[current_dimension] = i;

					SaveArray(Target,
						current_dimension + 1,
						dimensions_sizes,
						indices,
						array);
				}
			}
		}
	}
}
