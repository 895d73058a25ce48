/*
 * Drives the Luna storage layer directly: a file is opened through CommonFSFactory with the MoonFS
 * and RorqualFS factory GUIDs, filled with named and sequential child nodes, committed, reopened
 * read-only and copied, and the chain manager and binary-tree node manager are checked on their
 * edge cases. The tests that reopen a file commit through ILunaFS before Close. Each test gets its
 * own temporary directory from the constructor, removed with everything in it by Dispose.
 */
using System;
using System.IO;
using System.Text;
using DaldeVia.Luna;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.CommonFS;
using DaldeVia.Luna.CommonFS.Factories;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.StorageApis;
using Xunit;

namespace DaldeVia.Tests.Luna
{
    public class LunaStoreTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "luna-" + Guid.NewGuid().ToString("N"));

        public LunaStoreTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static ICommonFS Open(string file, bool readOnly)
        {
            // Only readOnly varies between callers; the other arguments are passed as they stand,
            // and the tests check the flag shows in fs.ReadOnly.
            return CommonFSFactory.Current.GenerateFS(FactoryMoonFS.FSFactoryGuid, FactoryRorqualFS.FSFactoryGuid, file, true, readOnly, false);
        }

        private static void Write(DaldeVia.Luna.Interfaces.Streams.IDSBasicStream node, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            node.Write(data, 0, data.Length);
        }

        private static string ReadAll(DaldeVia.Luna.Interfaces.Streams.IDSBasicStream s)
        {
            byte[] data = new byte[s.Length];
            s.Position = 0;
            // A single Read call must return the whole length, so a node that gave a short read
            // fails here.
            Assert.Equal(data.Length, s.Read(data, 0, data.Length));
            return Encoding.UTF8.GetString(data);
        }

        private static void AssertContent(ILunaFS fs, string big)
        {
            ILunaNode docs = fs.Root.Child("docs", false);
            // Child names come back in name order, and sequential children in the order they were
            // added.
            Assert.Equal(new[] { "a", "b" }, docs.ChildNames);
            Assert.Equal("hello", ReadAll(docs.Child("a", false)));
            Assert.Equal(big, ReadAll(docs.Child("b", false)));
            Assert.Equal(2, docs.SequentialChilds_Count);
            Assert.Equal("first", ReadAll(docs.SequentialChilds_Get(0)));
            Assert.Equal("second", ReadAll(docs.SequentialChilds_Get(1)));
        }

        [Fact]
        public void StoreIsWrittenCommittedReopenedAndCopied()
        {
            string file = Path.Combine(dir, "store.luna");
            // 100003 ASCII characters, so 100003 bytes in UTF-8; the "end" suffix makes a
            // cut-short read show in the comparison.
            string big = new string('x', 100000) + "end";
            ICommonFS fs = Open(file, false);
            Assert.IsType<CommonFSStreamEmbedded>(fs);
            ILunaNode docs = fs.Root.Child("docs", true);
            Write(docs.Child("a", true), "hello");
            Write(docs.Child("b", true), big);
            Write(docs.SequentialChilds_Add(), "first");
            ILunaSequentialChild second = docs.SequentialChilds_Add();
            Write(second, "second");
            // After writing, the position is set back to 0, and four ReadByte calls must give
            // "seco".
            second.Position = 0;
            Assert.Equal("seco", Encoding.UTF8.GetString(new byte[] { (byte)second.ReadByte(), (byte)second.ReadByte(), (byte)second.ReadByte(), (byte)second.ReadByte() }));
            ((ILunaFS)fs).Commit();
            fs.Close();

            fs = Open(file, true);
            Assert.True(fs.ReadOnly);
            AssertContent(fs, big);

            string copy = Path.Combine(dir, "copy.luna");
            long copied;
            using (FileStream target = new FileStream(copy, FileMode.Create))
            {
                // StorageCopy returns the number of bytes it wrote; this is compared with the
                // copy's file length after the using block closes the FileStream.
                copied = fs.StorageCopy(new CLRStreamWrapper(target, false));
            }
            fs.Close();
            Assert.Equal(new FileInfo(copy).Length, copied);

            // The copy is opened the same way as the original and must give the same store type
            // and content.
            fs = Open(copy, true);
            Assert.IsType<CommonFSStreamEmbedded>(fs);
            AssertContent(fs, big);
            fs.Close();
        }

        [Fact]
        public void DeletedNodeAndShortenedDataStayGoneAfterReopen()
        {
            string file = Path.Combine(dir, "store.luna");
            ICommonFS fs = Open(file, false);
            ILunaNode root = fs.Root;
            Write(root.Child("keep", true), "0123456789");
            root.Child("drop", true).Child("inner", true);
            root.Child("drop", false).Delete();
            // SetLength(4) cuts "0123456789" down to "0123"; after the reopen, "drop" and its
            // inner child must be gone.
            root.Child("keep", false).SetLength(4);
            ((ILunaFS)fs).Commit();
            fs.Close();

            fs = Open(file, true);
            Assert.Equal(new[] { "keep" }, fs.Root.ChildNames);
            Assert.False(fs.Root.ChildExists("drop"));
            Assert.Equal("0123", ReadAll(fs.Root.Child("keep", false)));
            // Child with false on a missing name throws KeyNotFoundException instead of creating
            // the node.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => fs.Root.Child("drop", false));
            fs.Close();
        }

        [Fact]
        public void ClearingSequentialChildsKeepsSequentialNodes()
        {
            string file = Path.Combine(dir, "store.luna");
            ICommonFS fs = Open(file, false);
            ILunaNode docs = fs.Root.Child("docs", true);
            Write(docs.SequentialChilds_Add(), "first");
            Write(docs.SequentialChilds_Add(), "second");
            docs.SequentialNodes_Add();
            // Clearing sequential children leaves the separate list of sequential nodes alone: 0
            // children, 1 node.
            docs.SequentialChilds_Clear();
            Assert.Equal(0, docs.SequentialChilds_Count);
            Assert.Equal(1, docs.SequentialNodes_Count);
            fs.Close();
        }

        [Fact]
        public void StringWhoseLengthStraddlesABlockEndIsReadBack()
        {
            // The kernel runs over a MemoryStream, so no file is involved.
            StorageKernel kernel = new StorageKernel(new CLRStreamWrapper(new MemoryStream()), false);
            StorageChainManager chains = new StorageChainManager(kernel, new StorageBitmapManager(kernel));
            ulong chain = chains.Chain_Alloc(2);
            // The start offset is two bytes short of a block's addressable space, so the string
            // cannot fit in the first block and must run into the second block that Chain_Alloc(2)
            // provided.
            ulong start = (ulong)StorageChainManager.AddresseableBlockSpace - 2;
            chains.Utils_Chain_WriteString(chain, start, "hello", false);
            Assert.Equal("hello", chains.Utils_Chain_ReadString(chain, start));
        }

        [Fact]
        public void DeletingAChildWithTwoSubtreesLowersTheCountOnce()
        {
            ICommonFS fs = Open(Path.Combine(dir, "store.luna"), false);
            ILunaNode docs = fs.Root.Child("docs", true);
            // b is inserted first, then a name below it and one above, so b is the node with a
            // child on each side that the test name refers to.
            docs.Child("b", true);
            docs.Child("a", true);
            docs.Child("c", true);
            docs.Child("b", false).Delete();
            // The count must drop by exactly one, from 3 to 2.
            Assert.Equal(2, docs.ChildCount);
            Assert.Equal(new[] { "a", "c" }, docs.ChildNames);
            fs.Close();
        }

        [Fact]
        public void RenamingAChildWithTwoSubtreesKeepsItsSiblings()
        {
            ICommonFS fs = Open(Path.Combine(dir, "store.luna"), false);
            ILunaNode docs = fs.Root.Child("docs", true);
            docs.Child("b", true);
            docs.Child("a", true);
            docs.Child("c", true);
            docs.Child("b", false).Name = "d";
            StorageBNodesManager nodes = (StorageBNodesManager)((ILunaFS)fs).Nodes;
            // After b becomes d it must sort after c; the integrity check runs on the root of
            // docs' child tree.
            nodes.BinaryTree_CheckIntegrity(nodes.BinaryTree_Node_GetElement(docs.LunaElement, BinaryTreeElement.ChildsRoot));
            Assert.Equal(3, docs.ChildCount);
            Assert.Equal(new[] { "a", "c", "d" }, docs.ChildNames);
            fs.Close();
        }

        [Fact]
        public void RenamedRootKeepsItsChildren()
        {
            ICommonFS fs = Open(Path.Combine(dir, "store.luna"), false);
            fs.Root.Child("docs", true);
            // Renaming the root must keep its children attached.
            fs.Root.Name = "top";
            Assert.Equal("top", fs.Root.Name);
            Assert.Equal(new[] { "docs" }, fs.Root.ChildNames);
            fs.Close();
        }

        [Fact]
        public void DataThatIsNotAStoreIsRefused()
        {
            string file = Path.Combine(dir, "garbage.bin");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes(new string('z', 5000)));
            // 5000 'z' bytes carry no store signature, so opening them for writing must fail with
            // InvalidSignatureException.
            Assert.Throws<InvalidSignatureException>(() => Open(file, false));
        }
    }
}
