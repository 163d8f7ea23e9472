/*
 * Holds export settings as a plain mutable object: every option is a public field with no
 * validation or behaviour, so callers set them after construction and the script-building code
 * reads them directly. Only Units has an initializer, and every other field starts at its type's
 * default of 0.0, 0 or false.
 */
namespace SimpleSignman
{
    /// <summary>
    /// Настройки экспорта скрипта.
    /// </summary>
    /// <remarks>
    /// Инициализация<br />
    /// Для камер по умолчанию с точностью 0.01мм можно создавать опции без параметров: New ExportOptions(). <br />
    /// Для камер с точностью 0.025мм обязательно указывать соотвтетсвующее значение в New ExportOptions(Units:=40).<br />
    /// Mirror:       Отзеркаливание изображения по горизонтали<br />
    /// Overcut:      Перепил. Чем сильнее ваш материал тянется (например, пленка ПВХ или ПВД (полиэтилен)).
    /// Тем больше в мм нужно указать этот параметр. Например, в 3ПанелиПВХ_9х16см, можно и 0.25(мм) выставить<br />
    /// Формат&gt; ""Overcut"": 			    0.05	(мм)<br />
    /// Blade:        Вылет ножа. По умолчанию = 0,3 (зависит от конкретного ножа))<br />
    /// Формат&gt; ""Blade"": 				    0.2		(мм)<br />
    /// Rotate:       Поворот изображения. Значение кратно 90 градусам.<br />
    ///      0 - Без поворота<br />
    ///      1 - Поворот по часовой стрелке на 90 градусов<br />
    ///      2 - Поворот по часовой стрелке на 180 градусов<br />
    ///      3 - Поворот против часовой стрелки на 90 градусов<br />
    /// <br />
    /// FlipX, FlipY: Отзеркаливание по каждой оси (общее отзеркаливание с параметром Rotate)<br />
    /// false - без отзеркаливнаия<br />
    /// true - отзеркаливание вдоль оси (по умолчанию BR: М:Right Click Up; B1: --Нет--)<br />
    /// <br />
    /// StartAtPen:   Начало резания от пера выключено. По умолчанию резец камеры въезжает в правый-верхний угол (B: Margin). <br />
    ///               Пример: BR: M:@Right%20Click%20Up (B: Margin; BR: +X; B1: -X)<br />
    ///               StartAtPen=true позволяет обрезать выступающие части подложки для последующего вклеивания на композит. Ставьте 2мм и обрезайте на заготовке. 
    /// <br />
    /// Units:        Единицы измерения<br />
    /// Для 0.01мм = milimeter*40 (Единица в cutterparam=0.01)<br />
    /// Для 0.025мм = milimeter*25 (Единица в cutterparam=1)<br />
    /// <br />
    /// </remarks>
    public sealed class ExportOptions
    {
        /// <summary>
        /// A new instance uses 40 unless overwritten, and per the remarks, cutters with 0.025 mm
        /// precision must set this explicitly.
        /// </summary>
        public double Units = 40D;
        public bool Mirror;
        /// <summary>
        /// Overcut and Blade are in millimetres and stay 0.0 unless assigned.
        /// </summary>
        public double Overcut;
        public double Blade;
        /// <summary>
        /// Any int is accepted here, and only 0 to 3 carry the meanings listed in the remarks.
        /// </summary>
        public int Rotate;
        public bool FlipX;
        public bool FlipY;
        /// <summary>
        /// False by default, so the cut starts from the corner described in the remarks rather than
        /// from the pen.
        /// </summary>
        public bool StartAtPen;
        /// <summary> На какую велечину двигать отрезок за пределы материала. </summary>
        public double BoxMargin;
    }
}
