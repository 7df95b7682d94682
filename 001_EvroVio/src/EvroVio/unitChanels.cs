namespace unitChanels
{
    /// <summary>Описание класса циклического буфера</summary>
    public class TChanelCyclicBuffer
    {
        public int[] Buffer;
        public int BufferSize;
        public int BufferHeadOffset;
        public int Capacity; // Размер циклического буфера
        public int Count;  // Счетчик вставленных элементов в циклический буфер

        /// <summary>Конструктор класса TChanelCyclicBuffer</summary>
        public TChanelCyclicBuffer()
        {
            Buffer = null; //Сам циклический буфер
            BufferSize = 0;   //Размер буфера, в настоящее время равен Capacity
            BufferHeadOffset = 0; //Смещение Головы буфера
            Capacity = 0;     //Поле допустимого размера циклического буфера
            Count = 0;        //Счетчик добавленных элементов
        }
        /// <summary>Метод изменения размера циклического буфера</summary>
        public void SetSize(int Size)
        {
            // The new array starts zeroed, and Count and the head are then kept inside Size. A
            // negative Size throws.
            Buffer = new int[Size];                //Устанавливаем размер буфера = Size
            BufferSize = Size;                     //BufferSize = Size
            Capacity = Size;                       //Capacity = Size
            if (Capacity < Count) Count = Capacity;//Если Capacity < Count тогда Count = Capacity, чтобы исключить обращения Count к несуществующим элементам буфера
            if (BufferHeadOffset >= Size)          //Если смещение превысит размер буфера тогда:
                BufferHeadOffset = 0;              //BufferHeadOffset = 0
        }
        /// <summary>Вычисление следующего значения смещения в циклическом буфере</summary>
        public void Next(ref int Offset)
        {
            Offset = Offset + 1;              //Offset => next pos
            if (Offset == BufferSize)        //if Offset => past the end of the buffer
                Offset = 0;                   //Offset = 0
        }
        /// <summary>Вычисление предыдущего значения смещения в циклическом буфере</summary>
        public void Pred(ref int Offset)     //Offset => previous pos
        {
            // Offset must be in 0..BufferSize-1. Example: with BufferSize 4, Pred turns 0 into 3,
            // and Next turns 3 into 0.
            if (Offset == 0)                 //if Offset => first pos
                Offset = BufferSize;          //Offset = BufferSize
            Offset = Offset - 1;              //Offset - 1
        }
        /// <summary>Метод добавления элемента в буфер</summary>
        public void Insert(int Selection)
        {
            // With size zero the buffer is null or empty, so indexing it would throw.
            if (BufferSize == 0) return;             //Если размер буфера равен нулю, тогда выходим

            // Count grows only while the head sits at Count, so it follows writes from slot 0 and
            // then stops at Capacity. Example: with Capacity 3, three inserts give Count 3 and
            // head 0, and a fourth insert overwrites Buffer[0].
            if (Count < Capacity)              //Если буфер ещё не заполнен
                if (BufferHeadOffset == Count) //и голова буфера совпадает со счетчиком
                    Count++;                  //Увеличиваем счетчик добавленных элементов на 1
            Buffer[BufferHeadOffset] = Selection; //Устанавливаем значение Selection по смещению BufferHeadOffset в буфере
            Next(ref BufferHeadOffset);       //Переходим к следующей позиции в буфере
        }
        /// <summary>Метод сдвига буфера в начало</summary>
        public void ShiftBufferToOrigin(int ShiftCount)
        {
            // Only Count is reduced here; the stored values and the head stay where they are.
            // Example: Count 5 with ShiftCount 2 leaves Count 3.
            if ((ShiftCount <= 0) || (ShiftCount > Capacity))
                return;

            Count -= ShiftCount;
            if (Count < 0) Count = 0;
        }
    }

    /// <summary>Описание класса детектора</summary>
    public class TChanel
    {
        public string Name;
        public int Range;
        public int ZeroLevel;
        public bool Enabled;
        public TChanelCyclicBuffer CyclicBuffer;

        /// <summary>Конструктор класса TChanel</summary>
        public TChanel()
        {
            Name = "";
            Range = 100;
            ZeroLevel = 0;
            Enabled = true;
            CyclicBuffer = new TChanelCyclicBuffer();
        }
    }
}
