/*
 * Indexes every CarComponentRoot below a car's root transform by its TypeID, so other code can
 * reach the transforms for each shared part type. The constructor builds the index once. Calling
 * Update later rebuilds it from the current hierarchy and, when given a list, fills that list with
 * every TypeID whose roots were added, removed or reordered. GetRoots reads the current index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CarModelSystem
{
    /// <summary>
    /// 車の外装骨格
    /// </summary>
    /// <remarks>
    /// いわゆるルートオブジェクトからCarComponentRootの情報を探索する。<br/>
    /// ボディと、各ホイールのブレーキは共有パーツなので、CarComponentRootからそれぞれのMeshやGameObjectにアクセスするための仕組み。<br/>
    /// </remarks>
    public class CarSkeleton
    {
        /// <summary>
        /// モデル名
        /// </summary>
        public string name { get; }

        /// <summary>
        /// ルートトランスフォーム
        /// </summary>
        public Transform root { get; }

        /// <summary>
        /// ルートマップ
        /// </summary>
        private Dictionary<TypeID, List<Transform>> m_rootMap;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="carRoot">モデルインスタンスのルートトランスフォームを指定する</param>
        /// <param name="carName">モデルの名前</param>
        public CarSkeleton(Transform carRoot, string carName)
        {
            this.root = carRoot;
            this.name = carName;

            this.m_rootMap = new Dictionary<TypeID, List<Transform>>();

            Update(null);
        }

        /// <summary>
        /// 骨格情報を更新する
        /// </summary>
        /// <param name="reloadTypeList">更新されたTypeIDのリスト</param>
        /// <returns>更新があったか(=reloadTypeListに何かしら情報が積まれているか。reloadTypeListを戻り値判定にしないのは、reloadTypeListが積まれてから受け取るので、この中で変更すると面倒なため)</returns>
        public bool Update(List<TypeID> reloadTypeList)
        {
            // Inactive objects are included, so a disabled part still keeps its entry. Roots are
            // grouped by typeID in the order GetComponentsInChildren returns them.
            CarComponentRoot[] newRoot = root.GetComponentsInChildren<CarComponentRoot>(true);
            // The old map is kept only for the comparison below. A fresh dictionary with fresh
            // lists replaces it, so lists handed out earlier by GetRoots are never changed by a
            // later Update.
            Dictionary<TypeID, List<Transform>> prevMap = m_rootMap;

            m_rootMap = new Dictionary<TypeID, List<Transform>>();

            for(var ite = m_rootMap.Values.GetEnumerator(); ite.MoveNext();)
            {
                ite.Current.Clear();
            }

            for (int i = 0; i < newRoot.Length; ++i)
            {
                var comp = newRoot[i];

                List<Transform> list;
                if (!m_rootMap.TryGetValue(comp.typeID, out list))
                {
                    list = new List<Transform>(1);
                    m_rootMap.Add(comp.typeID, list);
                }

                list.Add(comp.transform);
            }

            // A null list, as the constructor passes, skips change detection and reports no
            // update.
            if (reloadTypeList == null)
            {
                return false;
            }

            reloadTypeList.Clear();

            // First reports keys that vanished or whose root list differs in count or order, then
            // keys that are new. The two loops cover separate cases, so no key is reported twice.
            foreach (var key in prevMap.Keys)
            {
                if (m_rootMap.ContainsKey(key))
                {
                    if (!FastSequenceEqual(prevMap[key], m_rootMap[key]))
                    {
                        reloadTypeList.Add(key);
                    }
                }
                else
                {
                    reloadTypeList.Add(key);
                }
            }

            foreach (var key in m_rootMap.Keys)
            {
                if (!prevMap.ContainsKey(key))
                {
                    reloadTypeList.Add(key);
                }
            }

            return reloadTypeList.Count > 0;
        }

        /// <summary>
        /// 同一型式タイプのルートリストを取得する
        /// </summary>
        /// <param name="typeID">型式タイプIDを指定する</param>
        /// <param name="rootList">取得されたルートリスト</param>
        /// <returns>取得できたか</returns>
        public bool GetRoots(TypeID typeID, out IReadOnlyList<Transform> rootList)
        {
            if (m_rootMap.TryGetValue(typeID, out List<Transform> list))
            {
                rootList = list;
                return true;
            }

            rootList = null;
            return false;
        }

        /// <summary>
        /// リストが等しいか(要素数と列挙順をチェックするが、リストの参照までは辿らない。)
        /// </summary>
        public static bool FastSequenceEqual<T>(IList<T> a, IList<T> b)
        {
            // Two nulls count as equal and one null as different. Otherwise the counts are
            // compared, then the elements at each index with Equals, so the same roots in a
            // different order are unequal.
            if ((a == null && b != null) ||
                (a != null && b == null))
            {
                return false;
            }

            if (a == null && b == null)
            {
                return true;
            }

            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; ++i)
            {
                if (!a[i].Equals(b[i])) { return false; }
            }

            return true;
        }
    }
}
