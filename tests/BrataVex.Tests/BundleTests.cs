using System.Collections.Generic;
using System.IO;
using ObnoTec.Shared;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests
{
    /// <summary>The engine stand-in's object registry is not thread-safe, so these run alone.</summary>
    [CollectionDefinition("Bundle", DisableParallelization = true)]
    public sealed class BundleCollection
    {
    }

    [Collection("Bundle")]
    public sealed class BundleTests
    {
        private static AssetBundle Bundle() => AssetBundle.LoadFromFile(
            Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), Plugin.BundleFilename));

        [Fact]
        public void RobotPrefabLoadsWithThePartsPrepareLooksUpAndStaysOutOfTheScene()
        {
            AssetBundle bundle = Bundle();
            var prefab = bundle.LoadAsset<GameObject>(Plugin.PrefabPath);

            Assert.Same(prefab, bundle.LoadAsset<GameObject>("type05"));
            Transform visualRoot = prefab.transform.Find("VisualRoot");
            var animator = visualRoot.GetComponentInChildren<Animator>(true);
            var names = new List<string>();
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
            {
                names.Add(clip.name);
            }
            for (int i = 0; i < 39; i++)
            {
                Assert.Contains(Type05ClipPlan.StateName((Type05Clip)i), names);
            }
            foreach (string part in new[] { "Head", Plugin.HeadBoneName, Plugin.CoreName, Plugin.GrabSocketName, Plugin.TorchBoneName })
            {
                Assert.NotNull(PrefabPrep.FindChildRecursive(visualRoot, part));
            }
            Assert.NotNull(PrefabPrep.FindChildRecursive(visualRoot, Plugin.PlateName).GetComponent<Renderer>());
            Assert.NotNull(prefab.transform.Find("ScanNode").GetComponent<ScanNodeProperties>());
            Transform collision = prefab.transform.Find("Collision");
            Assert.True(collision.GetComponent<BoxCollider>().isTrigger);
            // A reference inside the prefab resolves to the object's component of the field's type.
            Assert.Same(prefab.GetComponent<Type05AI>(), collision.GetComponent<EnemyAICollisionDetect>().mainScript);
            // An asset is in no scene, so lookups of live objects never find it.
            Assert.DoesNotContain(prefab.GetComponent<Type05AI>(), Object.FindObjectsOfType<Type05AI>());
        }

        [Fact]
        public void WalkClipPosesTheFeetSoItsStrideMeasures()
        {
            var prefab = Bundle().LoadAsset<GameObject>(Plugin.PrefabPath);
            var copy = Object.Instantiate(prefab.transform.Find("VisualRoot").gameObject);
            var animator = copy.GetComponentInChildren<Animator>(true);
            Transform[] bones = new Transform[4];
            string[] names = { "bone_leg_foot_heel_l", "bone_leg_toe_l_3", "bone_leg_foot_heel_r", "bone_leg_toe_r_3" };
            for (int i = 0; i < 4; i++)
            {
                bones[i] = PrefabPrep.FindChildRecursive(copy.transform, names[i]);
            }
            int walk = Animator.StringToHash(Type05ClipPlan.StateName(Type05Clip.Walk));
            var samples = new List<Type05FootSample>();
            for (int s = 0; s <= 60; s++)
            {
                animator.PlayInFixedTime(walk, 0, 1.6f * s / 60);
                animator.Update(0f);
                samples.Add(new Type05FootSample(Foot(bones[0], bones[1]), Foot(bones[2], bones[3])));
            }

            // Each foot slides back 0.75 m while planted: one cycle covers 1.5 m.
            Assert.Equal(1.5f, Type05WalkPhase.MeasureStride(samples), 3);

            // A cross-fade halfway to Idle puts the left foot midway between its Walk pose and its
            // bind pose, and reports Walk until the fade ends.
            animator.PlayInFixedTime(walk, 0, 0f);
            animator.Update(0f);
            animator.CrossFadeInFixedTime(Animator.StringToHash("Idle"), 0.4f, 0, 0f, 0.5f);
            animator.Update(0f);
            Assert.Equal(0.1875f, bones[0].parent.localPosition.z, 4);
            Assert.True(animator.IsInTransition(0));
            Assert.Equal(walk, animator.GetCurrentAnimatorStateInfo(0).shortNameHash);
            animator.Update(0.2f);
            Assert.False(animator.IsInTransition(0));
            Assert.Equal(0f, bones[0].parent.localPosition.z, 4);
        }

        [Fact]
        public void AbsentAssetsAndUnreadableFilesGiveNull()
        {
            Assert.Null(Bundle().LoadAsset<GameObject>("Assets/ZENRIRIX/Type05/Prefabs/Missing.prefab"));
            // A name that exists but not as the type asked for.
            Assert.Null(Bundle().LoadAsset<GameObject>("Walk"));
            string notABundle = Path.GetTempFileName();
            File.WriteAllText(notABundle, "not a bundle");
            Assert.Null(AssetBundle.LoadFromFile(notABundle));
            File.Delete(notABundle);
        }

        private static Type05Point Foot(Transform heel, Transform toe)
        {
            Vector3 a = heel.position, b = toe.position;
            return new Type05Point(0.5f * (a.x + b.x), Mathf.Min(a.y, b.y), 0.5f * (a.z + b.z));
        }
    }
}
