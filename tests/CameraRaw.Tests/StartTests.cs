/*
 * Checks the start-up code of the camera raw package. The first test snapshots the public filter
 * list and the internal one, expects Initialize to throw, and requires both lists to be unchanged
 * afterwards. The second test reaches the private static RegisterFormats by reflection and runs it
 * on two fresh lists. It then checks the count, the exact type at each position, and that the two
 * runs produced different filter objects.
 */
using System;
using System.Reflection;
using App.Decoding;
using CameraRaw;
using ImageGear.Formats;
using Xunit;

namespace CameraRaw.Tests
{
	public class StartTests
	{
		/// <summary>
		/// Copies the current entries into an array, so that later changes to the list cannot alter
		/// a snapshot taken earlier.
		/// </summary>
		private static FileFilter[] Snapshot(ImGearFileFilters filters)
		{
			FileFilter[] result = new FileFilter[filters.Count];
			for (int i = 0; i < result.Length; i++)
				result[i] = filters[i];
			return result;
		}

		[Fact]
		public void InitializeIsRefusedAndLeavesBothListsAsTheyWere()
		{
			// Both snapshots are taken before the call, so any add, remove or reorder made before
			// the throw shows up in the comparison.
			FileFilter[] publicBefore = Snapshot(ImGearFileFormats.Filters);
			FileFilter[] internalBefore = Snapshot(ImGearFileFormats.GetInternalFilters());

			// ThrowsAny passes for any exception type, derived ones included, so the test does not
			// pin down which exception is raised.
			Assert.ThrowsAny<Exception>(() => ImGearCameraRawFormats.Initialize());

			// Assert.Equal on arrays compares element by element, in order, so a reordered list
			// also fails.
			Assert.Equal(publicBefore, Snapshot(ImGearFileFormats.Filters));
			Assert.Equal(internalBefore, Snapshot(ImGearFileFormats.GetInternalFilters()));
		}

		[Fact]
		public void RegisterFormatsAddsTheSeventeenFiltersInSourceOrder()
		{
			// If the method is renamed, made public or given an instance signature, GetMethod
			// returns null and the Invoke below fails the test with a NullReferenceException.
			MethodInfo register = typeof(ImGearCameraRawFormats).GetMethod("RegisterFormats", BindingFlags.NonPublic | BindingFlags.Static);
			ImGearFileFilters first = new ImGearFileFilters();
			ImGearFileFilters second = new ImGearFileFilters();

			// Each call gets its own empty list, so the second run's instances can be compared
			// with the first run's.
			register.Invoke(null, new object[] { first });
			register.Invoke(null, new object[] { second });

			Type[] expected =
			{
				typeof(CrwFormat), typeof(RawSensorFormat), typeof(RawCameraFormat), typeof(RawStreamFormat),
				typeof(CameraRawFormat), typeof(KodakDcsFormat), typeof(SonyRawFormat), typeof(RawPreviewFormat),
				typeof(MosFileFormat), typeof(TiffRawFormat), typeof(PhaseOneFormat), typeof(CanonRawFormat),
				typeof(HasselbladFormat), typeof(RawPackedFormat), typeof(RawBayerFormat), typeof(RawLinearFormat),
				typeof(CameraRawFormat2),
			};
			// Checking the count first means an extra or missing filter fails here, even when the
			// listed prefix matches.
			Assert.Equal(expected.Length, first.Count);
			for (int i = 0; i < expected.Length; i++)
			{
				// IsType needs the exact runtime type, so a subclass of the expected type in that
				// slot fails.
				Assert.IsType(expected[i], first[i]);
				// Requires each registration to create new filter objects rather than hand out
				// shared instances.
				Assert.NotSame(first[i], second[i]);
			}
		}
	}
}
