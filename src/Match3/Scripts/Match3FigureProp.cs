using UnityEngine;
using System.Collections;

public class Match3FigureProp : MonoBehaviour
{
    // классификация фишек платформы, завязаны на аниматоры
    public const int UnColorID = -10;
    public const int DeletedID = -2;
    public const float deletingStageDelay = 0.3f;
    public const string wafferTagStr = "WafferFigure";
    public const string blockTagStr = "BlockFigure";
    public const string blockSortLayerStr = "BoardBlock";
    public const string contentSortLayerStr = "BoardContent";
    public const string guiSortLayerStr = "GUI";
    public const float delayBeforeHint = 5.0f;
    const float hintAnimationTime = 1.0f;
    const float moveVelocity = 10;
    const float moveAcceleration = 20;
    const string deleteAnimatorVariable = "Delete";
    const string selectAnimatorVariable = "Selected";
    const string hintAnimatorVariable = "Hint";
    const string rainbowAnimatorVariable = "RainbowFactor";
    const string swapAnimatorVariable = "SwapFactor";
    const string rocketLaunchAnimatorVariable = "RocketLaunch";
    const string boardAnimatorVariable = "BoardFactor";

    // список основных характеристик фишек, используюется при создании фишек в классе Match3BoardProp
    public int ID = -1; // цвет фишки, по нему проверяются матчи
    public bool IsCantDelete = false; // на этой фишке запрещен матч (пока она на поле или падает)
    public int ScoreForDestroy = 10; // сколько очков дает фишка при удалении
    public int ScoreForCreate = 10; // сколько очков дает фишка на цели при создании
    public bool IsGenerator = false; // может восстанавливать себя при смерти
    public GameObject GeneratorCreatedPrefab; // и тип создаваемой фишки
    public int LiveCount = 0; // создает еще не нулевое кол-во очков, которые постепенно уходят (мох на траве)
    [SerializeField] private int Live; // текущее кол-во жизни объекта

    public bool IsCanMove = false; // оперделяет возможность передвигать фишку (может скатываться)
    public bool IsNeedDownToWin = false; // определяет достижение цели уровня (фишка для сведения в конце игры)
    public bool IsBoomWhenDelete = false; // определяет возгорание взрыва по соседству, когда фишка удалена (раньше бомба)
    public int CountCreate = 0; // лимит на создание спредов этого типа (для создания случайных элементов всегда равно 0)

    // следующие переменные заполняются на старте всех фишек, или при перемещении фишек, поэтому не надо их присваевать напрямую
    [HideInInspector] public Match3FigureProp secondSwapFigure = null; // запрашиваемый свап при игре бонуса
    [HideInInspector] public bool isSelectedByPlayer = false; // флаг выбора фишки игроком, чтобы он мог при необходимости поменять выбор, если он только что выбрал подсказку
    private bool isSelected = false;
    [HideInInspector] public Match3BoardCellProp parentCell = null; // в какой клетке (и их размещении на доске) лежит фишка, необходимо для простого и быстрого поиска клетки
    [HideInInspector] public Match3FigureProp blockFigure = null; // вторая фишка, которая намертво заблокировала перемещение этой фишки
    private Animator animator = null; // аниматор, который хранит состояния этой фишки, и позволяет изменять их

    Vector3 startMoving = Vector3.zero; // вектор плавного перемещения фишки
    Vector3 finishMoving = Vector3.zero;
    [HideInInspector] public bool isMoving = false; // статус плавного перемещения
    private bool needAnimateAfterMove = false; // статус необходимости анимации фишки для подчеркивания конца падения
    private float timeMoving;
    private float totalMovingPath;
    private bool needBackAnimation = false;

    // реакция на удаление, завязана на аниматоры
    Vector3 destroyLanding = Vector3.zero; // траектория движения значка после удаления (используется для ракет)
    private bool insideBoard = true; // в ракетах если фишка покинула пределы доски - обнуляю триггер
    public Match3FigureProp prefubAfterDestroy = null; // фишка на замену если текущую (сверху) удалить
    [HideInInspector] public bool isDestroyAfterMove = false; // фишка была сразу удалена, и потом двигается по инерции, движение не инициирует проверку комбинаций
    [HideInInspector] public bool needCheckCombo = false; // после остановки фишки необходимо проверить изменения на борде
    private bool allWaysDelete = false; // while waiting animation completing, do not check
    [HideInInspector] public bool markForDelete = false; // первый проход при удалении ставит флаг на удаление, а второй устанавливает окончательный запрет на удаление 
    [HideInInspector] public bool isCreateColorCombo = false; // флаг необходимости проигрывания анимации появления новой фишки
    [HideInInspector] public Match3BoardCellProp comboCell = null;
	GameObject topImage = null; // картинка рамки бордюра сверху кусков ткани

    // гетеры на свойства фишек, по сути переделанные переменные, которые можно нужно редактировать из рефлекторов
    public bool IsInteracted { get { return !isMoving && !markForDelete && !allWaysDelete; } }
    /// <summary>
    /// UnColorID and DeletedID are negative, so figures carrying them never match by colour.
    /// </summary>
    public bool HasColor { get { return ID >= 0; } }
    public bool IsStandart { get { return HasColor && this.name.Contains("figure_"); } }
    public bool IsRainbow { get { return this.name.Contains("r_bomb"); } }
    public bool IsBomb { get { return this.name.Contains("c_bomb"); } }
    public bool IsRowLineBomb { get { return this.name.Contains("h_bomb"); } }
    public bool IsColLineBomb { get { return this.name.Contains("v_bomb"); } }
    public bool IsCrossBomb { get { return this.name.Contains("cross"); } }
    public bool IsLineBomb { get { return IsRowLineBomb || IsColLineBomb; } }
    public bool IsMud { get { return IsWaffer && LiveCount > 0; } }
    public bool IsPaint { get { return this.name.Contains("paint_"); } } // определяет преобразование цветных элементов
    public bool IsGrass { get { return IsGenerator; } } // развивающиеся элементы (трава)
    public bool IsRocket { get { return this.name.Contains("rocket_"); } } // конструкции со специальным трегтеринг перемещением
    public bool IsSecret { get { return this.name.Contains("secret_"); } } // фишка с секретом
    public bool IsWatch { get { return this.name.Contains("watch_"); } } // таймер
    public bool IsWaffer { get { return this.tag == wafferTagStr; } } // фишка не учавствует в матчах, находится под любой фишкой (всегда матч)
    public bool IsBlock { get { return this.tag == blockTagStr; } } // фишка находится сверху любой фишки (сначала матчится этот элеменнт)
    /// <summary>
    /// A figure held by a blocker is fixed even if it could otherwise move.
    /// </summary>
    public bool IsFixed { get { return !IsCanMove || (blockFigure != null); } } // закрепленная фишка может быть блоком или фишкой, настроенной на запрет перемещения
    public bool CanDropped { get { return !IsWaffer && IsCanMove && !IsPaint && !IsRocket; } } // определяет, что фишка может упасть или переместиться (ролик)
    public bool CanSecret { get { return !IsWaffer && !IsNeedDownToWin && !IsCantDelete && !IsSecret; } } // фишка в которой можно спрятать секрет

    public Sprite FigureSprite
    {
        get
        {
            SpriteRenderer component = gameObject.GetComponentInChildren<SpriteRenderer>();
            if (component != null)
                return component.sprite;
            return null;
        }
    }

    // направление полета ракеты задается номером в имени фишки
    public Vector2 RocketDirection
    {
        get
        {
            // The name needs at least three '_'-separated parts, or indexing throws. An unknown
            // code gives a zero direction.
            switch (this.name.Split('_')[2])
            {
                case "01": return new Vector2(0, 1);
                case "02": return new Vector2(1, 1);
                case "03": return new Vector2(1, 0);
                case "04": return new Vector2(1, -1);
                case "05": return new Vector2(0, -1);
                case "06": return new Vector2(-1, -1);
                case "07": return new Vector2(-1, 0);
                case "08": return new Vector2(-1, 1);
                default: return Vector2.zero;
            }
        }
    }

    public static Match3FigureProp CreateFigure(Match3BoardCellProp dropCell, GameObject templateFigure)
    {
        // Nothing is created in a missing or deleted cell.
        if (dropCell == null || dropCell.Deleted) // before deleting, need create
            return null;

        if (templateFigure == null || templateFigure.GetComponent<Match3FigureProp>() == null)
            return null;

        if (Match3SceneProp.currentScene == null)
        {
            Debug.LogError(string.Format("Create figure (scene==null): {0} ({1})", templateFigure, dropCell));
            return null;
        }

        GameObject newFigure = Instantiate(templateFigure);
        if (null == newFigure)
            return null;

        // Instantiate appends a suffix to the clone's name. Copying the template name keeps the
        // name-based checks and RocketDirection, which reads the third '_' segment, working on
        // spawned figures.
        newFigure.name = templateFigure.name;

        newFigure.transform.SetParent(dropCell.transform);
        newFigure.transform.localPosition = Vector3.zero;

        Match3FigureProp newFigureProp = newFigure.GetComponent<Match3FigureProp>();
        newFigureProp.parentCell = dropCell;
        // The wafer is registered with its cell so deletions on top can reach it.
        if (newFigureProp.IsWaffer)
            dropCell.wafferFigure = newFigureProp;

        if (Match3SceneProp.currentScene)
            Match3SceneProp.currentScene.AfterCreateSpecial(newFigureProp);

        return newFigureProp;
    }

    void Start()
    {
        ScanChildTags();

        if (IsFixed)
            isMoving = false;

        animator = gameObject.GetComponentInChildren<Animator>();
        if (animator == null)
        {
            Debug.LogError(string.Format("Can't find figure {0}.animator", name));
        }
        else
        {
            // check animator parameters
            bool check_Selected = false;
            bool check_Hint = false;
            bool check_Delete = false;
            bool check_RainbowFactor = false;
            // Missing parameters are only logged, and the figure still starts.
            foreach (var param in animator.parameters)
            {
                if (param.name == hintAnimatorVariable)
                    check_Hint = true;
                else if (param.name == selectAnimatorVariable)
                    check_Selected = true;
                else if (param.name == deleteAnimatorVariable)
                    check_Delete = true;
                else if (param.name == rainbowAnimatorVariable)
                    check_RainbowFactor = true;
            }
            if (!check_Hint)
                Debug.LogError(string.Format("У аниматора фишки {0} отсутствует переменная {1}", ToString(), hintAnimatorVariable));
            if (!check_Selected)
                Debug.LogError(string.Format("У аниматора фишки {0} отсутствует переменная {1}", ToString(), selectAnimatorVariable));
            if (!check_Delete)
                Debug.LogError(string.Format("У аниматора фишки {0} отсутствует переменная {1}", ToString(), deleteAnimatorVariable));
            if (!check_RainbowFactor)
                Debug.LogError(string.Format("У аниматора фишки {0} отсутствует переменная {1}", ToString(), rainbowAnimatorVariable));
        }

        // additional stage on default state creation position for combo creation
        if (isCreateColorCombo)
            PlayAnimation("FigureColorCombo");
        // The flag is used once, on the figure's first frame.
        isCreateColorCombo = false;
    }

    void Update()
    {
        if (Match3SceneProp.currentScene == null)
            return;

        if (allWaysDelete)
            return;

        // Fixed figures never move. They only keep their top border in sync with the cell above.
        if (IsFixed)
        {
            ShowTopImage();
            return; // block figure can't move
        }

        // Move step
        if (isMoving)
        {
            timeMoving += Time.deltaTime;
            // Distance grows as 10·t + 20·t² (moveVelocity and moveAcceleration), so the figure
            // speeds up as it falls. At t = 0.5 s it has covered (10 + 0.5·20)·0.5 = 10 units.
            float moveDistance = (moveVelocity + timeMoving * moveAcceleration) * timeMoving;
            // Lerp clamps its factor to 1, so overshooting the path never places the figure past
            // finishMoving. A zero-length path jumps straight to the target and avoids dividing by
            // zero.
            transform.position = totalMovingPath > 0 ? Vector3.Lerp(startMoving, finishMoving, moveDistance / totalMovingPath) : finishMoving;
            if (moveDistance > totalMovingPath)
            {
                // The return leg goes back to the original start. StartMoveAnimation receives the
                // old start as its target and takes the current position as its new start.
                if (needBackAnimation)
                {
                    needBackAnimation = false;
                    StartMoveAnimation(startMoving);
                }
                else
                {
                    FinishMoveAnimation();
                }
                if (isDestroyAfterMove)
                {
                    // Destroy takes effect at the end of the frame, so AfterFigureDown still gets
                    // a live object. The OnDestroy that follows finds isDestroyAfterMove set, so
                    // FreeCell creates no replacement.
                    Destroy(this.gameObject);
                    Match3SceneProp.currentScene.AfterFigureDown(this); // полет ракеты мог быть последним движением на доске
                    return;
                }
            }
            else if (destroyLanding != Vector3.zero && insideBoard && !Match3SceneProp.currentScene.InsideBoard(parentCell, this.transform.localPosition))
            {
                // if target destroy trajectory is crossing board - reset animation trigger
                insideBoard = false;
                animator.SetBool(boardAnimatorVariable, false);
            }
        }
        // Figures that are still moving or flying off after deletion skip gravity and combo
        // checks.
        if (isMoving || isDestroyAfterMove)
            return;
        // While any deletion is in progress, no figure falls or reports landing.
        if (Match3SceneProp.currentScene.deletingStage > 0)
            return; // exchange prop event (deleting motion)

        // Gravitation step
        if (IsNeedDownToWin && Match3SceneProp.currentScene.board.IsBottomCell(parentCell))
        {
            // A figure that must reach the bottom is removed, with animation, as soon as it stands
            // on the bottom row.
            StrongDeleteFromBoard(true);
        }
        else
        {
            Match3FigureProp secondSwap = this.secondSwapFigure;
            if (secondSwap != null)
            {
                // movingStage is zeroed only for these two calls and restored right after.
                int prevMotinStage = Match3SceneProp.currentScene.movingStage;
                Match3SceneProp.currentScene.movingStage = 0;
                Match3SceneProp.currentScene.AfterFigureDown(this);
                Match3SceneProp.currentScene.AfterFigureDown(secondSwap);
                Match3SceneProp.currentScene.movingStage = prevMotinStage;
            }
            else
            {
                Match3BoardCellProp moveTo = Match3SceneProp.currentScene.board.GetCellToFall(this);
                if (moveTo != null)
                {
                    MoveFigureTo(moveTo);
                    needAnimateAfterMove = true;
                }
                else
                {
                    if (needCheckCombo)
                    {
                        if (needAnimateAfterMove)
                            PlayAnimation("FigureFinishMoving");
                        needAnimateAfterMove = false;

                        Match3SceneProp.currentScene.AfterFigureDown(this);
                    }
                }
            }
        }
    }

    void OnDestroy()
    {
        if (Match3SceneProp.currentScene == null)
            return;

        FreeCell("OnDestroy");
    }

    public override string ToString()
    {
        string colorName;
        switch (this.ID)
        {
            case 0: colorName = "Бобы"; break;
            case 1: colorName = "Кукуруза"; break;
            case 2: colorName = "Перец"; break;
            case 3: colorName = "Картошка"; break;
            case 4: colorName = "Тыква"; break;
            case 5: colorName = "Помидор"; break;
            default: colorName = "Без цвета"; break;
        }
        if (IsFixed)
            colorName += "[F]";
        if (parentCell != null)
            return string.Format("{0} {1} {2}", name, colorName, parentCell);
        else
            if (this.transform.parent == null)
                return string.Format("prefab: {0} {1}", name, colorName);
            else
                return string.Format("{0} {1} blocking {2}", name, colorName, this.transform.parent.GetComponent<Match3FigureProp>());
    }

	// ручной поиск дочерних объектов фишки по тегам, при создании
    public void ScanChildTags()
    {
        // запишем родительскую клетку на борде
        if (transform.parent != null)
            parentCell = transform.parent.GetComponent<Match3BoardCellProp>();

        // корректировка порядка анимации - "пагин", если фишка под возмущенной фишкой (поставить в задней части)
        if (gameObject.tag == wafferTagStr)
            parentCell.wafferFigure = this;
        else if (parentCell != null)
        {
            foreach (SpriteRenderer childSprite in GetComponentsInChildren<SpriteRenderer>())
            {
                // Only direct children get their sorting layer forced. Deeper children keep their
                // own.
                if (childSprite.transform.parent != transform) // разрешено ставить слои только первому уровню дочерних объектов
                    continue;
                if (childSprite.sortingLayerName != contentSortLayerStr)
                    Debug.LogError(string.Format("ScanChildTags Render: {0}->{1}", ToString(), childSprite.sortingLayerName));
                childSprite.sortingLayerName = contentSortLayerStr;
            }
        }

        // сканирование фишек-блокеров (если они есть)
        for (int idChild = 0; idChild < transform.childCount; ++idChild)
            ScanBlockTag(this.transform.GetChild(idChild).gameObject);

        // получим картинку бордюра-обрамления фишки
        foreach (SpriteRenderer childSprite in this.gameObject.GetComponentsInChildren<SpriteRenderer>())
            if (childSprite.name.Contains("top"))
            {
                topImage = childSprite.gameObject;
                break;
            }
    }

    private void ScanBlockTag(GameObject obj)
    {
        if (obj.tag != blockTagStr)
            return;
            
        Match3FigureProp figure = obj.GetComponent<Match3FigureProp>();
        // Only the first blocker found is kept. Rescanning the same blocker changes nothing, so
        // ScanChildTags can run more than once.
        if (blockFigure == null)
        { // при первом включении блокирующей фишки - я поставлю все необходимые переименования в слой РЕНДЕРА при скипте при перетаскивании в префаб

            blockFigure = figure;

            foreach (SpriteRenderer childSprite in obj.GetComponentsInChildren<SpriteRenderer>())
            {
                if (childSprite.transform.parent != obj.transform) // разрешено ставить слои только первому уровню дочерних объектов
                    continue;
                if (childSprite.sortingLayerName != blockSortLayerStr)
                    Debug.LogError(string.Format("Block Render: {0}->{1}->{2}", ToString(), figure, childSprite.sortingLayerName));
                childSprite.sortingLayerName = blockSortLayerStr;
            }
        }
        else if (blockFigure != figure) // при добавлении блокера, второй блокер удаляется
        {
            Debug.LogErrorFormat("{0} found double block! {1} / {2}", ToString(), blockFigure, figure);
            // The duplicate is flagged first so its FreeCell, run on destroy, returns early and
            // spawns nothing.
            figure.isDestroyAfterMove = true;
            Destroy(obj);
        }
    }

    private void PlayAnimation(string animationName)
    {
        // Playing an animation also snaps the figure back to its cell centre.
        transform.localPosition = Vector3.zero;
        if (animator != null)
            animator.Play(animationName);
    }

    /// <summary>
    /// Locked figures, figures being deleted and fixed figures never combine, and at least one of
    /// the two must explode on delete. Several checks below test only their first argument, so
    /// swapping the arguments can change the result.
    /// </summary>
    public static bool CheckAllSuperCombo(Match3FigureProp first, Match3FigureProp second)
    {
        if (first == null)
            return false;
        if (second == null)
            return false;
        if (first.allWaysDelete || second.allWaysDelete)
            return false;
        if (first.markForDelete || second.markForDelete)
            return false;
        if (first.IsFixed || second.IsFixed)
            return false;

        if (!first.IsBoomWhenDelete && !second.IsBoomWhenDelete)
            return false;

        if (CheckDoubleRainbow(first, second))
            return true;
        if (CheckDoubleBomb(first, second))
            return true;
        if (CheckRainbowAndColor(first, second))
            return true;
        if (CheckBombAndStripped(first, second))
            return true;
        if (CheckDoubleStripped(first, second))
            return true;
        if (CheckCrossAndStripped(first, second))
            return true;
        return false;
    }
    public static bool CheckDoubleBomb(Match3FigureProp bomb1, Match3FigureProp bomb2)
    {
        if (bomb1.IsBomb && bomb2.IsBomb)
            return true;
        return false;
    }
    public static bool CheckDoubleRainbow(Match3FigureProp superColorBomb1, Match3FigureProp superColorBomb2)
    {
        if (superColorBomb1.IsRainbow && superColorBomb2.IsRainbow)
            return true;
        return false;
    }
    public static bool CheckDoubleStripped(Match3FigureProp lineBomb1, Match3FigureProp lineBomb2)
    {
        if (lineBomb1.IsLineBomb && lineBomb2.IsLineBomb)
            return true;
        return false;
    }
    public static bool CheckBombAndStripped(Match3FigureProp bomb, Match3FigureProp stripped)
    {
        // Asymmetric: only the first argument is tested for being a bomb.
        return bomb.IsBomb && (stripped.IsLineBomb || stripped.IsCrossBomb);
    }
    public static bool CheckCrossAndStripped(Match3FigureProp cross, Match3FigureProp stripped)
    {
        return cross.IsCrossBomb && (stripped.IsLineBomb || stripped.IsCrossBomb);
    }
    public static bool CheckRainbowAndColor(Match3FigureProp rainbowBomb, Match3FigureProp colorFigure)
    {
        // Asymmetric: only the first argument may be the rainbow, and the second must have a
        // colour and not be a rainbow.
        if (rainbowBomb.IsRainbow && !colorFigure.IsRainbow && colorFigure.HasColor)
            return true;
        return false;
    }
    /// <summary>
    /// Only matching special types count. Two plain figures with the same ID return false.
    /// </summary>
    public bool EqualByColor(Match3FigureProp compareFigure)
    {
        if (IsBomb && compareFigure.IsBomb)
            return true;
        if (IsRowLineBomb && compareFigure.IsRowLineBomb)
            return true;
        if (IsColLineBomb && compareFigure.IsColLineBomb)
            return true;
        if (IsCrossBomb && compareFigure.IsCrossBomb)
            return true;
        return false;
    }

    // проверка на матч фигуры с движущейся фигурой
    public bool CheckForCombo(Match3FigureProp movingFigure)
    {
        if (movingFigure == null || movingFigure.parentCell == null)
            return false;
        // A figure never combines with the figure in its own cell.
        if (movingFigure.parentCell.IsEqualPosition(parentCell))
            return false;
        if (!IsInteracted)
            return false;
        // Rainbows and colourless figures never match by ID.
        if (!HasColor || IsRainbow)
            return false; // bonus not combo
        if (ID != movingFigure.ID)
            return false;
        return true;
    }

    // MOTION METHODS
    public void StartMoveAndBackAnimvation(Match3BoardCellProp destinationCell)
    {
        // A move there and back never starts a combo check.
        StartMoveAnimation(destinationCell.transform.position);
        needBackAnimation = true;
        needCheckCombo = false;
    }
    public void MoveFigureTo(Match3BoardCellProp destinationCell)
    {
        // The cell changes at once. Only the visual movement follows over time.
        parentCell = destinationCell;
        transform.SetParent(parentCell.transform);
        StartMoveAnimation(destinationCell.transform.position);
        needCheckCombo = true;
    }
    private void StartMoveAnimation(Vector3 destination)
    {
        if (Match3SceneProp.currentScene == null)
            return;
        if (parentCell == null)
            return;
        if (IsFixed)
            return;
        if (allWaysDelete)
            return;

        // The scene is notified only when moving begins. A restarted move, such as the return leg
        // of a swap, does not count twice. FinishMoveAnimation reports the end only while moving,
        // so the calls stay paired.
        if (!isMoving)
            Match3SceneProp.currentScene.OnStartMoveFigure();
        isMoving = true;

        timeMoving = 0;
        finishMoving = destination;
        // Starts from the current world position, so a move restarted midway continues from where
        // the figure is.
        startMoving = transform.position;
        totalMovingPath = (startMoving - finishMoving).magnitude;
    }
    private void FinishMoveAnimation()
    {
        if (!isMoving)
            return;

        isMoving = false;
        Match3SceneProp.currentScene.OnFinishMoveFigure();
    }

    public void SetSwapFactor()
    {
        animator.SetBool(swapAnimatorVariable, true);
    }
    public void SetRainbowFactor()
    {
        animator.SetBool(rainbowAnimatorVariable, true);
    }

    public bool SetSelected()
    {
        if (IsFixed)
            return false;

        if (animator == null)
            return false;

        isSelected = true;
        animator.SetBool(selectAnimatorVariable, isSelected);
        HideHintOnBoard();
        return true;
    }

    public void ShowHint()
    {
        if (!gameObject.activeInHierarchy)
            return;
        if (animator == null)
            return;
        StartCoroutine(HintCoroutine());
    }

    static private void HideHintOnBoard()
    {
        // Every figure on the board must have an animator.
        foreach (var figure in Match3SceneProp.currentScene.board.GetEveryFigure())
            figure.animator.SetBool(hintAnimatorVariable, false);
    }

    IEnumerator HintCoroutine()
    {
        var scene = Match3SceneProp.currentScene;
        // The hint loops every 6 s (1 s shown, 5 s off) after a first 5 s wait. It stops once the
        // board's change counter moves or the player stage ends.
        var oldCount = scene.countChange;
        yield return new WaitForSeconds(delayBeforeHint);

        while (scene.IsPlayerStage && oldCount == scene.countChange)
        {
            animator.SetBool(hintAnimatorVariable, true);
            yield return new WaitForSeconds(hintAnimationTime);
            animator.SetBool(hintAnimatorVariable, false);
            yield return new WaitForSeconds(delayBeforeHint);
        }
    }

    public void StopAnimation()
    {
        if (IsFixed)
            return;

        if (animator == null)
            return;

        isSelected = false;
        animator.SetBool(selectAnimatorVariable, false);
        animator.SetBool(hintAnimatorVariable, false);
    }

    // REMOVE METHODS
    private void LaunchRocket()
    {
        // Ends the current move first so the start and finish notifications stay paired before the
        // flight starts a new move.
        if (isMoving)
            FinishMoveAnimation();

        // change sorting layer for fly
        foreach (var childSprite in GetComponentsInChildren<SpriteRenderer>())
        {
            if (childSprite.transform.parent != transform) // разрешено ставить слои только первому уровню дочерних объектов
                continue;
            // Moved to the GUI layer so the flying rocket draws above the board.
            childSprite.sortingLayerName = guiSortLayerStr;
        }

        StartMoveAnimation(destroyLanding);
        needCheckCombo = false;
        // allWaysDelete is cleared on purpose. Update returns early while it is set, and the
        // flight below only advances in Update. isDestroyAfterMove makes the figure destroy itself
        // once it lands.
        isDestroyAfterMove = true;
        allWaysDelete = false;

        if (Match3SceneProp.currentScene != null)
        {
            // The deleting stage ends when the rocket launches, not when it lands.
            Match3SceneProp.currentScene.FinishDeletingStage(ToString(), "LaunchRocket");
        }
    }

    private Vector3 GetRocketDestination()
    {
        // The unit direction is scaled by moveAcceleration (20). Code "04" gives the offset (20,
        // -20).
        return Match3SceneProp.currentScene.GetOutOfBoard(parentCell, RocketDirection * moveAcceleration );
    }

	private void ShowTopImage()
	{
		if (Match3SceneProp.currentScene == null)
			return;
		if (topImage == null)
			return;

		// чтобы не было разрывов между тканью этой и соседней клетки
		if (Match3SceneProp.currentScene.board.HasTop(parentCell))
		{
            var topFigure = Match3SceneProp.currentScene.board[parentCell.X, parentCell.Y + 1].GetFigure();
            // The border is shown only when the figure above is absent or not fixed.
            topImage.SetActive(topFigure == null || !topFigure.IsFixed);
		}
		else
		{
			topImage.SetActive(true);
		}
	}

    public bool DeleteFromBoard(int comboColorID = Match3FigureProp.UnColorID)
    {
        if (allWaysDelete)
            return false;
        // A locked figure refuses deletion and drops its pending mark.
        if (IsCantDelete)
        {
            markForDelete = false;
            return false;
        }
        // This is set before the blocker and the detonations run, so any re-entrant
        // DeleteFromBoard on this figure during the same pass is refused.
        IsCantDelete = true;

        // если фишка блоком, то блокер не удаляется
        if (this.blockFigure != null)
        {
            // Gives the blocker this cell as its combo cell, so its score is credited to where the
            // match happened.
            blockFigure.comboCell = parentCell;
            if (blockFigure.DeleteFromBoard(comboColorID))
            {
                blockFigure = null;
                this.IsCantDelete = false;
                this.markForDelete = false;
            }
            return false;
        }

        // any lives ?
        if (LiveCount > 0)
        {
            // Live is always reset to 1, so this branch runs whenever LiveCount > 1. With
            // LiveCount 2, 1 < 2, so the figure is swapped for GeneratorCreatedPrefab, which must
            // then be assigned. LiveCount 1 falls through to a full delete.
            Live = 1; // раньше пожирнику давалось 2 очка, теперь пожирнику даем +1
            if (Live < LiveCount)
            {
                // Score goes to the combo cell when one was set, otherwise to this cell.
                Match3SceneProp.currentScene.OnAddScore(ScoreForDestroy, comboCell != null ? comboCell : parentCell, comboColorID, "block " + ToString());
                markForDelete = false;
                prefubAfterDestroy = GeneratorCreatedPrefab.GetComponent<Match3FigureProp>();
                if (Match3SceneProp.currentScene != null)
                {
                    if (IsMud)
                    {
                        Match3SceneProp.currentScene.DecreaseMud();
                    }
                    Match3SceneProp.currentScene.StartDeletingStage(ToString(), "DeleteFromBoard Live < LiveCount");
                }
                if (animator == null) // сразу удаляю фишку при создании фишки (частичный удар при создании?), а не тогда как в commonScene есть анимируемые фишки
                    Destroy(gameObject);
                else
                {
                    PlayAnimation("FigureTryDelete"); // можно будет перегружать проигрывание анимации разрушения в зависимости от уровня жизни фишки
                    // The delay matches deletingStageDelay so the hit animation can play. The
                    // replacement is spawned by FreeCell from OnDestroy through
                    // prefubAfterDestroy, which also ends the deleting stage started above.
                    Destroy(gameObject, deletingStageDelay);
                }
                return false;
            }
        }

        // add backVisibleFigure to delete over prefug
        if (IsPaint && !IsWaffer)
            Match3SceneProp.currentScene.DetonatePaint(this);

        if (IsBoomWhenDelete)
            Match3SceneProp.currentScene.DetonateSuperFigure(this, comboColorID); //  - у бомб не должны взрываться бомбы рядом, иначе деление бомбы, пусть это происодит только при движении (а не при удалении)

        StrongDeleteFromBoard(true);
        return true;
    }

    public void StrongDeleteFromBoard(bool isPlayAnimation = false)
    {
        if (IsWaffer)
            parentCell.wafferFigure = null;
        else if (parentCell != null && parentCell.wafferFigure != null) 
        {
            // при необходимости - дестроим пагин паина, например если свап с подсказкой переместил другой элемент
            if (HasColor || IsRainbow)
                parentCell.wafferFigure.DeleteFromBoard();
        }
        Match3SceneProp.currentScene.BeforeDelete(this); // должно идти в случае удаления из матча и при удалении фишки на родительской клетке
        markForDelete = true;

        // rocket fly icon landing from center of specialBomb (one of combinations) 
        if (IsRocket)
        {
            animator.SetBool(rocketLaunchAnimatorVariable, true);
            destroyLanding = GetRocketDestination();
            Invoke("LaunchRocket", deletingStageDelay);
        }
        // A figure with a landing target keeps allWaysDelete false and is not destroyed here.
        // LaunchRocket, invoked after the delay, removes it after its flight.
        if (destroyLanding != Vector3.zero)
            return; // ракета после удаления фишки без движения взлетит вне поля - удалится ниже звпуском подготовленного сценария

        allWaysDelete = true; // while waiting animation completing, do not check

        if (!isPlayAnimation || animator == null)
        {
            // remove immediately
            Destroy(gameObject);
        }
        else
        {
            // play animation
            animator.SetBool(deleteAnimatorVariable, true);
            // The destroy is delayed by the same deletingStageDelay so the delete animation can
            // show.
            Destroy(gameObject, deletingStageDelay);
        }
    }

    public Match3FigureProp ReplaceOnBoard(Match3FigureProp replacePrefab, bool needCheck = true)
    {
        if (Match3SceneProp.currentScene == null)
            return null;
        // A figure already being deleted is left as is and returned unchanged.
        if (allWaysDelete || markForDelete)
            return this;

        allWaysDelete = true; // while deleting process; prevent selecting!!!
        // Hidden at once because Destroy only takes effect at the end of the frame.
        gameObject.SetActive(false); // после преобразования удаляемая фишка сразу скрывается, сдесь будет последняя возможность скрыть до начала проигрывания анимации

        Match3FigureProp newReplace = null;
        // A figure already marked to destroy after its move gets no replacement, and null is
        // returned.
        if (!isDestroyAfterMove) // fix bug: it's not generator!!! generator calls replace on Destroy OnLandFinished event
        {
            newReplace = CreateFigure(parentCell, replacePrefab.gameObject); // create new in current (use for function check)
            if (blockFigure != null)
            {
                // The blocker is moved onto the new figure before this object is destroyed.
                // Otherwise it would be destroyed with it as a child.
                newReplace.blockFigure = blockFigure;
                newReplace.blockFigure.transform.SetParent(newReplace.transform); // !!!
                newReplace.blockFigure.transform.localPosition = Vector3.zero; // !!!
            }

            if (IsWaffer)
                parentCell.wafferFigure = newReplace;
            // The replacement inherits the pending combo check, so it is checked after the
            // deletions finish.
            newReplace.needCheckCombo = needCheckCombo;// !!! in state of deletingfigures wait one cycle, then check
            if(Match3SceneProp.currentScene != null)
            {
                Match3SceneProp.currentScene.StartDeletingStage(ToString(), "ReplaceOnBoard");
                if (needCheck) 
                    Match3SceneProp.currentScene.CheckDeleteListFigureRule(this); // отдельная проверка новой фшиха необходима в некоторых случаях, тут ее исключаем при передаче параметром false
            }
        }

        // Cleared so that FreeCell, run from OnDestroy, spawns no second figure. That FreeCell
        // call ends the deleting stage started above.
        prefubAfterDestroy = null;
        allWaysDelete = true; // while deleting process; prevent selecting!!!
        Destroy(gameObject);
        return newReplace;
    }

    public void FreeCell(string from)
    {
        if (Match3SceneProp.currentScene == null)
            return;

        if (isMoving)
            FinishMoveAnimation();
        if (isDestroyAfterMove)
            return;
        isDestroyAfterMove = true;

        if (destroyLanding != Vector3.zero || IsRocket)
        {
            LaunchRocket();
            isDestroyAfterMove = true;
        }
        else 
        { 
            // A secret figure spawns its secret instead of any prefubAfterDestroy.
            if (IsSecret && Match3SceneProp.currentScene != null)
            {
                var figure = Match3SceneProp.currentScene.CreateSecret(parentCell);
                prefubAfterDestroy = null;
                if (figure != null)
                    figure.needCheckCombo = !IsFixed;
            }
            else if(prefubAfterDestroy)
            {   
                // create
                Match3FigureProp createFigureProp = CreateFigure(parentCell, prefubAfterDestroy.gameObject);
                if (createFigureProp != null)
                {
                    createFigureProp.isCreateColorCombo = this.isCreateColorCombo;
                    // Only a non-fixed figure's replacement triggers a combo check once it
                    // settles.
                    createFigureProp.needCheckCombo = !IsFixed;
                }
                prefubAfterDestroy = null;
            }
            if (Match3SceneProp.currentScene != null)
                Match3SceneProp.currentScene.FinishDeletingStage(ToString(), string.Format("FreeCell {0}", destroyLanding)); // стадия движения, она срабатывает здесь чтобы не плодить события
        }
    }
}

[System.Serializable]
public class DeleteFigureCountRule
{
    /// <summary>
    /// Count is the target for this figure type, and already_find is how many have been counted so
    /// far.
    /// </summary>
    public int Count = 0;
    public Match3FigureProp Type = null;//The type of fugures that have to be burn for reaching target
    public int already_find = 0; //How many of this type was found on board(current count)
}
