/*
 * Lists the features of a category node. GetFeatures reads a long count, then asks for each
 * feature handle by index and wraps it with the inherited factory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lorretor.GenApi
{
    class NodeCategory : Node, ICategory
    {
        public NodeCategory()
        {
        }

        public List<INode> GetFeatures()
        {
            List<INode> result = new List<INode>();
            long numOfFeatures = 0;
            ErrorHandling.ManageError(NODE_CategoryGetFeaturesNum(_handle, ref numOfFeatures));
            // The handle variable is reused across passes, and each by-index call writes the next
            // handle into it. A count of 0 returns an empty list.
            IntPtr feature = IntPtr.Zero;
            for (long i = 0; i < numOfFeatures; i++)
            {
                ErrorHandling.ManageError(NODE_CategoryGetFeatureByIndex(_handle, i, ref feature));
                result.Add(_factory.Node(feature));
            }
            return result;
        }

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_CategoryGetFeaturesNum(IntPtr hNode, ref long numOfFeatures);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_CategoryGetFeatureByIndex(IntPtr hNode, long index, ref IntPtr phFeature);
    }
}
