/*
 * Stand-in for the game's content system (RoR2.ContentManagement, RoR2): content pack providers,
 * the packs they fill, survivor definitions and the language table. The host loads all content
 * with one call, ContentManager.LoadContent, as the game does at start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        static readonly List<ContentPack> packs = new List<ContentPack>();

        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        public static IReadOnlyList<ContentPack> loadedContentPacks => packs;

        /// <summary>
        /// Collects the providers, then for each runs LoadStaticContentAsync,
        /// GenerateContentPackAsync into a fresh pack and FinalizeAsync, each to its end, and
        /// keeps the packs.
        /// </summary>
        public static void LoadContent()
        {
            List<IContentPackProvider> providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            // In this stub each provider runs all three steps, at once and within this call,
            // before the next provider starts. The game instead runs each step for every provider
            // before going on to the next step, and spreads the loading over frames.
            foreach (IContentPackProvider provider in providers)
            {
                Coroutine.RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                ContentPack pack = new ContentPack { identifier = provider.identifier };
                Coroutine.RunToEnd(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)));
                Coroutine.RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                packs.Add(pack);
            }
        }
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();

        public void Add(T[] newAssets) => assets.AddRange(newAssets);
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<SkillDef> skillDefs { get; } = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies { get; } = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<BuffDef> buffDefs { get; } = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<Type> entityStateTypes { get; } = new NamedAssetCollection<Type>();
        public NamedAssetCollection<GameObject> bodyPrefabs { get; } = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs { get; } = new NamedAssetCollection<SurvivorDef>();

        /// <summary>
        /// Adds every asset of the source to the destination.
        /// </summary>
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
        }
    }

    public class LoadStaticContentAsyncArgs
    {
        internal float progress { get; private set; }
        public void ReportProgress(float progress) => this.progress = progress;
    }

    public class GetContentPackAsyncArgs
    {
        internal GetContentPackAsyncArgs(ContentPack output)
        {
            this.output = output;
        }

        public ContentPack output { get; }
        internal float progress { get; private set; }
        public void ReportProgress(float progress) => this.progress = progress;
    }

    public class FinalizeAsyncArgs
    {
        internal float progress { get; private set; }
        public void ReportProgress(float progress) => this.progress = progress;
    }
}

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public Node(string name, bool isFolder)
            {
                this.name = name;
                this.isFolder = isFolder;
            }

            internal string name { get; }
            internal bool isFolder { get; }
        }
    }

    /// <summary>
    /// The game's text lookup: a token gives its registered text, or itself when none is.
    /// </summary>
    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;
    }
}
