namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors
{
    /// <summary>
    /// Represents an offset settings collection, which is used for enlarging and decreasing of the
    /// export and import file sizes.
    /// </summary>
    /// <example>
    /// Let <c>A</c> be the minimum index of the blocks and objects, <c>B</c> the end index and
    /// <c>C</c> a block with o objects, then the following block has the start index
    /// <c>A + (o * C.ObjectParameterCount) + C.BlockSize</c>.
    /// </example>
    public class OffsetSettings
    {
        #region Properties

        /// <summary>
        /// Gets the number of objects per block.
        /// </summary>
        public int BlockObjectCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of parameters per block.
        /// </summary>
        public int BlockParameterCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of whole parameters per block.
        /// </summary>
        public int BlockWholeParameterCount
        {
            get
            {
                // One whole block is its own leading parameters followed by all its objects. For
                // example, 383 * 10 + 6 = 3836 for the first settings in Common.
                return ObjectParameterCount * BlockObjectCount + BlockParameterCount;
            }
        }

        /// <summary>
        /// Gets the maximum parameter index.
        /// </summary>
        public int MaximumParameterIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the minimum parameter index.
        /// </summary>
        public int MinimumParameterIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of parameters per object.
        /// </summary>
        public int ObjectParameterCount
        {
            get;
            private set;
        }

        #endregion

        #region Constructors and Destructor

        /// <summary>
        /// Creates a new instance of the <see cref="OffsetSettings"/> and sets the specified minimum and
        /// maximum parameter index, number of parameters per object, number of objects per block
        /// and the number of parameters per block.
        /// </summary>
        /// <param name="minimumParameterIndex">
        /// The minimum parameter index.
        /// </param>
        /// <param name="maximumParameterIndex">
        /// The maximum parameter index.
        /// </param>
        /// <param name="objectParameterCount">
        /// The number of parameters per object.
        /// </param>
        /// <param name="blockObjectCount">
        /// The number of objects per block.
        /// </param>
        /// <param name="blockParameterCount">
        /// The number of parameters per block.
        /// </param>
        public OffsetSettings(int minimumParameterIndex, int maximumParameterIndex, int objectParameterCount, int blockObjectCount, int blockParameterCount)
        {
            MinimumParameterIndex = minimumParameterIndex;
            MaximumParameterIndex = maximumParameterIndex;
            ObjectParameterCount = objectParameterCount;
            BlockObjectCount = blockObjectCount;
            BlockParameterCount = blockParameterCount;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks if the parameter index is relative to a block. If the parameter index points to an offset inside objects
        /// <c>false</c> is returned.
        /// </summary>
        /// <param name="parameterIndex">
        /// The parameter index which is checked for being block relative.
        /// </param>
        /// <returns>
        /// <c>true</c> if the parameter index is block relative, otherwise <c>false</c>.
        /// </returns>
        public bool CheckIsBlockRelative(int parameterIndex)
        {
            int blockRelativeOffset = GetBlockRelativeOffset(parameterIndex);
            // A parameter is block-relative only when its offset falls in the block's first
            // BlockParameterCount slots. When BlockParameterCount is 0, no index is
            // block-relative.
            return blockRelativeOffset >= 0 && blockRelativeOffset < BlockParameterCount;
        }

        /// <summary>
        /// Gets the block index for a specified parameter index.
        /// </summary>
        /// <param name="parameterIndex">
        /// The parameter index, for which the block index will be returned.
        /// </param>
        /// <returns>
        /// The block index for the specified parameter index.
        /// </returns>
        public int GetBlockIndex(int parameterIndex)
        {
            // This assumes BlockWholeParameterCount is not 0 and that parameterIndex is at least
            // the minimum. Otherwise the integer division throws or rounds toward zero.
            return (parameterIndex - MinimumParameterIndex) / BlockWholeParameterCount;
        }

        /// <summary>
        /// Gets the parameter index offset relative to the current block for the specified parameter
        /// index.
        /// </summary>
        /// <param name="parameterIndex">
        /// The parameter index for which the offset will be retrieved.
        /// </param>
        /// <returns>
        /// The parameter index offset relative to the current block for the specified parameter
        /// index.
        /// </returns>
        public int GetBlockRelativeOffset(int parameterIndex)
        {
            return (parameterIndex - MinimumParameterIndex) % BlockWholeParameterCount;
        }

        /// <summary>
        /// Gets the object index for a specified parameter index.
        /// </summary>
        /// <param name="parameterIndex">
        /// The parameter index for which the object index will be returned.
        /// </param>
        /// <returns>
        /// The object index for the provided parameter index.
        /// </returns>
        public int GetObjectIndex(int parameterIndex)
        {
            // Object indexes run on across blocks. For example, with 10 objects per block, the
            // first object of block 1 is object 10, at index 125 + 3836 + 6 = 3967.
            return (GetBlockRelativeOffset(parameterIndex) - BlockParameterCount) / ObjectParameterCount +
                GetBlockIndex(parameterIndex) * BlockObjectCount;
        }

        /// <summary>
        /// Gets the parameter index offset relative to the current object for the specified parameter
        /// index.
        /// </summary>
        /// <param name="parameterIndex">
        /// The parameter index for which the offset will be retrieved.
        /// </param>
        /// <returns>
        /// The parameter index offset relative to the current object for the specified parameter
        /// index.
        /// </returns>
        public int GetObjectRelativeOffset(int parameterIndex)
        {
            // The block's own parameters come first, so they are removed before the remainder
            // within an object is taken.
            int relativeOffsetWithoutRelativeBlockOffset = GetBlockRelativeOffset(parameterIndex) - BlockParameterCount;
            // This is the remainder modulo ObjectParameterCount. For example, index 902 gives (777
            // - 6) - 2 * 383 = 5.
            return relativeOffsetWithoutRelativeBlockOffset -
                relativeOffsetWithoutRelativeBlockOffset / ObjectParameterCount * ObjectParameterCount;
        }

        /// <summary>
        /// Gets the parameter index from the specified block index and offset relative to the block.
        /// </summary>
        /// <param name="blockIndex">
        /// The index of the block, from which the parameter index will be returned.
        /// </param>
        /// <param name="relativeOffset">
        /// The offset relative to the specified block.
        /// </param>
        /// <returns>
        /// The parameter index from the specified block index and block offset.
        /// </returns>
        public int GetParameterIndexForBlock(int blockIndex, int relativeOffset)
        {
            return MinimumParameterIndex +
                blockIndex * BlockWholeParameterCount +
                relativeOffset;
        }

        /// <summary>
        /// Gets the parameter index from the specified object index and offset relative to the
        /// containing object.
        /// </summary>
        /// <param name="objectIndex">
        /// The index of the object, from which the parameter index will be returned.
        /// </param>
        /// <param name="relativeOffset">
        /// The offset relative to the specified object.
        /// </param>
        /// <returns>
        /// The parameter index from the specified object index and object offset.
        /// </returns>
        public int GetParameterIndexForObject(int objectIndex, int relativeOffset)
        {
            // (objectIndex / BlockObjectCount + 1) counts the leading block parameters of every
            // block up to and including the object's own. For example, object 2 with offset 5
            // gives 125 + 6 + 766 + 5 = 902.
            return MinimumParameterIndex +
                (objectIndex / BlockObjectCount + 1) * BlockParameterCount +
                objectIndex * ObjectParameterCount +
                relativeOffset;
        }

        #endregion
    }
}
