using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaNor.Util
{
    /// <summary>
    /// Interface for overridable data structures
    /// </summary>
    /// <typeparam name="T">Type of this class</typeparam>
    public interface IOverride<T>
        where T : IOverride<T>
    {
        // Overrides the private variables inside this object with the values from the given object.
        void OverrideValues(T other);

        // Returns true if this IOverride contains the same values as the parameter
        bool IsEqual(T other);
    }

    /// <summary>
    /// Helper functions to override references, collections and dictionaries, and check if they're equal among themselves
    /// </summary>
    public static class OverrideUtil
    {
        // Generic comparison and override functions

        // Check that the contents of two nullable elements are equal
        public static bool IsReferenceEqual<T>(this T element1, T element2)
            where T : IOverride<T>
        {
            //if one of them is null, then they are not equal
            if (element1 == null && element2 == null)
                return true;
            // Both-null was handled above, so here exactly one of them is null.
            if (element1 == null || element2 == null)
                return false;
            //objects not null, maybe same pointer?
            if ((object)element1 == (object)element2)
                return true;
            // Contents are compared with the type's own IsEqual, not with Equals.
            return element1.IsEqual(element2);
        }

        // Check that the contents inside two collections are equal
        public static bool IsCollectionEqual<T>(this ICollection<T> collection1, ICollection<T> collection2)
            where T : IOverride<T>
        {
            //if one of them is null, then they are not equal
            if (collection1 == null && collection2 == null)
                return true;
            // Both-null was handled above, so here exactly one of them is null.
            if (collection1 == null || collection2 == null)
                return false;
            //objects not null, maybe same pointer?
            if (collection1 == collection2)
                return true;
            //object not null and not the same pointer, we have to manually check
            //check that they have the same amount of elements
            if (collection1.Count != collection2.Count)
                return false;
            //check every one of elements
            using (IEnumerator<T> itr1 = collection1.GetEnumerator(), itr2 = collection2.GetEnumerator())
                for (int i = 0; i < collection1.Count; i++)
                {
                    // The two enumerators advance in step, so the comparison is positional. The
                    // same elements in a different order count as unequal, e.g. [a, b] against [b,
                    // a] returns false.
                    if (itr1.MoveNext() != itr2.MoveNext())
                        //collections are not the same size, and therefore cannot be the same
                        return false;
                    T element1 = itr1.Current;
                    T element2 = itr2.Current;
                    // Two nulls at the same position count as equal and the loop moves on.
                    if (element1 != null || element2 != null)
                    {
                        if (element1 == null || element2 == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!element1.IsEqual(element2))
                            //both element1 and element2 aren't null, so call IsEqual to compare them
                            return false;
                    }
                }
            // Reached only when every position matched, including when both collections are empty.
            return true;
        }

        // Check that the keys and values inside two dictionaries are equal, where keys are IOverride
        public static bool IsDictionaryKeyEqualAndValueSimpleEqual<T, U>(this IDictionary<T, U> dict1, IDictionary<T, U> dict2)
            where T : IOverride<T>
        {
            //if one of them is null, then they are not equal
            if (dict1 == null && dict2 == null)
                return true;
            // Both-null was handled above, so here exactly one of them is null.
            if (dict1 == null || dict2 == null)
                return false;
            //objects not null, maybe same pointer?
            if (dict1 == dict2)
                return true;
            //object not null and not the same pointer, we have to manually check
            //check that they have the same amount of elements
            if (dict1.Count != dict2.Count)
                return false;
            //check every one of elements
            using (IEnumerator<KeyValuePair<T, U>> itr1 = dict1.GetEnumerator(), itr2 = dict2.GetEnumerator())
                for (int i = 0; i < dict1.Count; i++)
                {
                    // Pairs are compared in each dictionary's enumeration order, not by key
                    // lookup. Equal contents enumerated in a different order count as unequal.
                    if (itr1.MoveNext() != itr2.MoveNext())
                        //dictionaries are not the same size, and therefore cannot be the same
                        return false;
                    var entry1 = itr1.Current;
                    var entry2 = itr2.Current;
                    // Keys are compared with IsEqual. Two null keys at the same position count as
                    // equal.
                    if (entry1.Key != null || entry2.Key != null)
                    {
                        if (entry1.Key == null || entry2.Key == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!entry1.Key.IsEqual(entry2.Key))
                            //both entry1 and entry2 aren't null, so call IsEqual to compare them
                            return false;
                    }
                    // Values are compared with Equals, so a reference type that does not override
                    // Equals is compared by identity.
                    if (entry1.Value != null || entry2.Value != null)
                    {
                        if (entry1.Value == null || entry2.Value == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!entry1.Value.Equals(entry2.Value))
                            return false;
                    }
                }
            // Reached only when every pair matched, including when both dictionaries are empty.
            return true;
        }

        // Check that the keys and values inside two dictionaries are equal, where values are IOverride
        public static bool IsDictionaryKeySimpleEqualAndValueEqual<T, U>(this IDictionary<T, U> dict1, IDictionary<T, U> dict2)
            where U : IOverride<U>
        {

            //if one of them is null, then they are not equal
            if (dict1 == null && dict2 == null)
                return true;
            // Both-null was handled above, so here exactly one of them is null.
            if (dict1 == null || dict2 == null)
                return false;
            //objects not null, maybe same pointer?
            if (dict1 == dict2)
                return true;
            //object not null and not the same pointer, we have to manually check
            //check that they have the same amount of elements
            if (dict1.Count != dict2.Count)
                return false;
            //check every one of elements
            using (IEnumerator<KeyValuePair<T, U>> itr1 = dict1.GetEnumerator(), itr2 = dict2.GetEnumerator())
                for (int i = 0; i < dict1.Count; i++)
                {
                    // This is a positional pairing as in the other dictionary comparisons, so
                    // enumeration order matters.
                    if (itr1.MoveNext() != itr2.MoveNext())
                        //dictionaries are not the same size, and therefore cannot be the same
                        return false;
                    var entry1 = itr1.Current;
                    var entry2 = itr2.Current;
                    // In this variant keys use Equals, since only the value type is IOverride.
                    if (entry1.Key != null || entry2.Key != null)
                    {
                        if (entry1.Key == null || entry2.Key == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!entry1.Key.Equals(entry2.Key))
                            return false;
                    }
                    // Values are compared with IsEqual. Two null values at the same position count
                    // as equal.
                    if (entry1.Value != null || entry2.Value != null)
                    {
                        if (entry1.Value == null || entry2.Value == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!entry1.Value.IsEqual(entry2.Value))
                            return false; ;
                    }
                }
            return true;
        }

        // Check that the keys and values inside two dictionaries are equal, where both keys and values are IOverride
        public static bool IsDictionaryEqual<T, U>(this IDictionary<T, U> dict1, IDictionary<T, U> dict2)
            where T : IOverride<T>
            where U : IOverride<U>
        {
            //if one of them is null, then they are not equal
            if (dict1 == null && dict2 == null)
                return true;
            // Both-null was handled above, so here exactly one of them is null.
            if (dict1 == null || dict2 == null)
                return false;
            //objects not null, maybe same pointer?
            if (dict1 == dict2)
                return true;
            //object not null and not the same pointer, we have to manually check
            //check that they have the same amount of elements
            if (dict1.Count != dict2.Count)
                return false;
            //check every one of elements
            using (IEnumerator<KeyValuePair<T, U>> itr1 = dict1.GetEnumerator(), itr2 = dict2.GetEnumerator())
                for (int i = 0; i < dict1.Count; i++)
                {
                    // This is a positional pairing as in the other dictionary comparisons, so
                    // enumeration order matters.
                    if (itr1.MoveNext() != itr2.MoveNext())
                        //dictionaries are not the same size, and therefore cannot be the same
                        return false;
                    var entry1 = itr1.Current;
                    var entry2 = itr2.Current;
                    // Both keys and values are compared with IsEqual here.
                    if (entry1.Key != null || entry2.Key != null)
                    {
                        if (entry1.Key == null || entry2.Key == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!entry1.Key.IsEqual(entry2.Key))
                            return false;
                    }
                    if (entry1.Value != null || entry2.Value != null)
                    {
                        if (entry1.Value == null || entry2.Value == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!entry1.Value.IsEqual(entry2.Value))
                            return false;
                    }
                }
            return true;
        }

        // Check that two non-IOverride elements are equal
        public static bool IsReferenceSimpleEqual<T>(this T element1, T element2)
        {
            //if one of them is null, then they are not equal
            if (element1 == null && element2 == null)
                return true;
            // Both-null was handled above, so here exactly one of them is null.
            if (element1 == null || element2 == null)
                return false;
            //objects not null, maybe same pointer?
            if ((object)element1 == (object)element2)
                return true;
            // Plain Equals is used, so reference types without an override compare by identity.
            return element1.Equals(element2);
        }


        // Check that two non-IOverride collections are equal
        public static bool IsCollectionSimpleEqual<T>(this ICollection<T> collection1, ICollection<T> collection2)
        {
            //if one of them is null, then they are not equal
            if (collection1 == null && collection2 == null)
                return true;
            if (collection1 == null || collection2 == null)
                return false;
            //objects not null, maybe same pointer?
            if (collection1 == collection2)
                return true;
            //object not null and not the same pointer, we have to manually check
            //check that they have the same amount of elements
            if (collection1.Count != collection2.Count)
                return false;
            //check every one of elements
            using (IEnumerator<T> itr1 = collection1.GetEnumerator(), itr2 = collection2.GetEnumerator())
                for (int i = 0; i < collection1.Count; i++)
                {
                    // The comparison is positional, as in IsCollectionEqual, so element order
                    // matters.
                    if (itr1.MoveNext() != itr2.MoveNext())
                        //collections are not the same size, and therefore cannot be the same
                        return false;
                    T element1 = itr1.Current;
                    T element2 = itr2.Current;
                    // Two nulls at the same position count as equal.
                    if (element1 != null || element2 != null)
                    {
                        if (element1 == null || element2 == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!element1.Equals(element2))
                            return false;
                    }
                }
            return true;
        }

        // Check that two non-IOverride dictionaries are equal
        public static bool IsDictionarySimpleEqual<T, U>(this IDictionary<T, U> dict1, IDictionary<T, U> dict2)
        {
            //if one of them is null, then they are not equal
            if (dict1 == null && dict2 == null)
                return true;
            if (dict1 == null || dict2 == null)
                return false;
            //objects not null, maybe same pointer?
            if (dict1 == dict2)
                return true;
            //object not null and not the same pointer, we have to manually check
            //check that they have the same amount of elements
            if (dict1.Count != dict2.Count)
                return false;
            //check every one of elements
            using (IEnumerator<KeyValuePair<T, U>> itr1 = dict1.GetEnumerator(), itr2 = dict2.GetEnumerator())
                for (int i = 0; i < dict1.Count; i++)
                {
                    // Pairs are compared in enumeration order, not by key lookup.
                    if (itr1.MoveNext() != itr2.MoveNext())
                        //dictionaries are not the same size, and therefore cannot be the same
                        return false;
                    var entry1 = itr1.Current;
                    var entry2 = itr2.Current;
                    // Keys and values both use Equals in this variant.
                    if (entry1.Key != null || entry2.Key != null)
                    {
                        if (entry1.Key == null || entry2.Key == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!entry1.Key.Equals(entry2.Key))
                            return false;
                    }
                    if (entry1.Value != null || entry2.Value != null)
                    {
                        if (entry1.Value == null || entry2.Value == null)
                            //one is null and the other isn't, therefore, they're not the same
                            return false;
                        else if (!entry1.Value.Equals(entry2.Value))
                            return false;
                    }
                }
            return true;
        }



        // Replace list
        public static List<T> ReplaceList<T>(this List<T> listTarget, List<T> listSource)
        {
            // A null source yields null and discards the target, so callers must assign the
            // returned value.
            if (listSource == null)
                return null;
            // The new list is a copy, so the result never shares its list with the source, though
            // the elements are the same instances.
            if (listTarget == null)
                return new List<T>(listSource);
            // The target is cleared in place, so every other holder of listTarget sees the new
            // contents.
            listTarget.Clear();
            listTarget.AddRange(listSource);
            return listTarget;
        }

        // Replace dictionary
        public static Dictionary<T, U> ReplaceDictionary<T, U>(this Dictionary<T, U> dictTarget, Dictionary<T, U> dictSource)
        {
            // A null source yields null and discards the target, so callers must assign the
            // returned value.
            if (dictSource == null)
                return null;
            // The copy keeps the source's pairs but not the dictionary object itself.
            if (dictTarget == null)
                return new Dictionary<T, U>(dictSource);
            // The target is refilled in place, so other holders of dictTarget see the new
            // contents.
            dictTarget.Clear();
            foreach (KeyValuePair<T, U> keyValuePair in dictSource)
                dictTarget.Add(keyValuePair.Key, keyValuePair.Value);
            return dictTarget;
        }

        // Override object reference
        public static T OverrideReference<T>(this T own, T other)
            where T : IOverride<T>
        {
            // A null other resets the result to default even when own is not null.
            if (other == null)
                return default(T);
            // T needs a public parameterless constructor, otherwise Activator.CreateInstance
            // throws.
            if (own == null)
                own = Activator.CreateInstance<T>();
            // own is mutated in place and that same instance is returned.
            own.OverrideValues(other);
            return own;
        }

        // Override list
        public static List<T> OverrideList<T>(this List<T> listTarget, List<T> listSource)
            where T : IOverride<T>
        {
            // A null source yields null and discards the target.
            if (listSource == null)
                return null;
            // The new list holds the source's elements themselves, not overridden copies.
            if (listTarget == null)
                return new List<T>(listSource);
            //We need to take together elements that do not override each other and override the coincidences
            List<T> listPending = new List<T>(listSource);
            foreach (T element in listTarget)
            {
                // Matching uses IsEqual, and each source element is consumed by at most one target
                // element. Example: with target [A, B] and source [A2, C], where A.IsEqual(A2), A
                // takes A2's values and the result is [A, B, C].
                T other = listPending.FirstOrDefault((e) => { return element.IsEqual(e); });
                if (other != null)
                {
                    element.OverrideValues(other);
                    listPending.Remove(other);
                }
            }
            // Unmatched source elements are appended after the target's elements, in source order.
            listTarget.AddRange(listPending);
            return listTarget;
        }

        // Override list using their order inside the list
        public static List<T> HardOverrideList<T>(this List<T> listTarget, List<T> listSource)
            where T : IOverride<T>
        {
            // A null source yields null and discards the target.
            if (listSource == null)
                return null;
            if (listTarget == null)
                return new List<T>(listSource);
            //We need to take together elements that do not override each other and override the coincidences
            var listPending = new List<T>(listSource);
            foreach (T element in listTarget)
            {
                // When the source is shorter than the target, the remaining target elements are
                // left unchanged.
                if (listPending.Count <= 0)
                    break;
                // Pairing is by position, with the i-th target element taking the i-th source
                // element. Example: target [A, B, C] with source [X, Y] gives A<-X, B<-Y and C
                // unchanged. Target [A, B] with source [X, Y, Z] gives A<-X, B<-Y, then Z is
                // appended.
                T other = listPending[0];
                if (other != null)
                {
                    element.OverrideValues(other);
                    listPending.Remove(other);
                }
            }
            // Source elements beyond the target's length are appended in order.
            listTarget.AddRange(listPending);
            return listTarget;
        }

        // Override dictionary
        public static Dictionary<T, U> OverrideDictionary<T, U>(this Dictionary<T, U> dictTarget, Dictionary<T, U> dictSource)
            where T : IOverride<T>
        {
            // A null source yields null and discards the target.
            if (dictSource == null)
                return null;
            // The copy holds the source's keys and values as they are.
            if (dictTarget == null)
                return new Dictionary<T, U>(dictSource);
            //We need to take together elements that do not override each other and override the coincidences
            Dictionary<T, U> dictPending = new Dictionary<T, U>(dictSource);
            // This is declared outside the inner loop so the matched pair is still available after
            // the break.
            KeyValuePair<T, U> otherKeyValue = new KeyValuePair<T, U>();
            // Value replacements are collected here because assigning into dictTarget while
            // enumerating it throws InvalidOperationException.
            List<KeyValuePair<T, U>> updates = new List<KeyValuePair<T, U>>();
            foreach (var targetEntry in dictTarget)
            {
                bool found = false;
                // This is a linear search with IsEqual, so the cost is target count times source
                // count.
                foreach (KeyValuePair<T, U> pendingEntry in dictPending)
                {
                    if (targetEntry.Key.IsEqual(pendingEntry.Key))
                    {
                        otherKeyValue = pendingEntry;
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    // The target's key object stays in the dictionary and takes the source key's
                    // values. The source's value then replaces the target's value.
                    targetEntry.Key.OverrideValues(otherKeyValue.Key);
                    updates.Add(new KeyValuePair<T, U>(targetEntry.Key, otherKeyValue.Value));
                    // A matched source pair is consumed so it is not added again below.
                    dictPending.Remove(otherKeyValue.Key);
                }
            }
            // Updates are applied only after enumeration of dictTarget has finished.
            foreach (var update in updates)
                dictTarget[update.Key] = update.Value;
            // Add throws ArgumentException if an unmatched source key already exists in the target
            // by the dictionary's own key equality.
            foreach (var pendingEntry in dictPending)
                dictTarget.Add(pendingEntry.Key, pendingEntry.Value);
            return dictTarget;
        }
    }
}
