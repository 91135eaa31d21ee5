-- Lince database: the tables procesalince reads and writes, with the columns it uses (SQL Server DDL).
CREATE TABLE tblparcontasist (id int identity(1,1) primary key, tolatrasos time);

CREATE TABLE tblpersonal (
    id int identity(1,1) primary key, nombres varchar(100), apellidos varchar(100),
    tarjeta varchar(20) NOT NULL, tarjetac varchar(20) NOT NULL, situacion int, lucodigo int, grcodigo int,
    fecaplihorrot date NOT NULL, timbra bit, colchonentrada time, colchonsalida time, atrasosintermedios bit,
    sepagasuplementarias bit, sepagaextraordinarias bit, topesuplementarias time, topeextraordinarias time);

CREATE TABLE tblgrupohorario (id int identity(1,1) primary key, rotativo bit);

CREATE TABLE tblhorariosgrupo (id int identity(1,1) primary key, grcodigo int, hocodigo int, numdiasaplihorrot int);

CREATE TABLE tblhorarios (
    id int identity(1,1) primary key, toleranciaatrasos time, timbradasintermediasvariables bit, horasextrasendescanso bit,
    tiempomaximonormales time, tiempomaximonocturnas time, tiempomaximosuplementarias time, tiempomaximoextraordinarias time,
    quitacolentrada bit, quitacolsalida bit);

CREATE TABLE tblitemhorario (
    id int identity(1,1) primary key, hocodigo int, dia int, numerohoras time, esnocturna bit, horainicio time,
    duracionjornada time, esmayor24 int NULL, horasjornada int NULL, minutosjornada int NULL, numerotimbradas int,
    entrada1 time, salida1 time, entrada2 time, salida2 time, entrada3 time, salida3 time, entrada4 time, salida4 time,
    entrada5 time, salida5 time, entrada6 time, salida6 time, entrada7 time, salida7 time, entrada8 time, salida8 time,
    entrada9 time, salida9 time, entrada10 time, salida10 time);

CREATE TABLE tblcalendariodiario (id int identity(1,1) primary key, mpcodigo int, fecha date, hocodigo int);

CREATE TABLE tblcalendario (
    id int identity(1,1) primary key, mpcodigo int, hocodigo int, mpcodigor int, hocodigor int,
    fechainicial date, fechainiciald date, fechafinald date, autorizado bit);

CREATE TABLE tblfestivos (id int identity(1,1) primary key, fecha date, tipoferiado varchar(20), lucodigo int NULL);

CREATE TABLE tblterminales (id int identity(1,1) primary key, codigo varchar(20), calcula bit);

CREATE TABLE tblconceptos (id int identity(1,1) primary key, sigla varchar(20), cargatimbradas bit NULL);

CREATE TABLE tblregistros (
    id int identity(1,1) primary key, mptarjeta varchar(20), fechatxt varchar(8), horatxt varchar(4),
    fechahora datetime NULL, terminal varchar(20), mpcodigo int NULL,
    esadicional bit NOT NULL DEFAULT 0, espermiso bit NOT NULL DEFAULT 0, esprocesado bit NOT NULL DEFAULT 0);

CREATE TABLE tbltimbradasadicionales (id int identity(1,1) primary key, mpcodigo int, fecha date, hora time, autorizado bit);

CREATE TABLE tblpermisos (
    id int identity(1,1) primary key, mpcodigo int, cpcodigo int, fechainicial date, fechafinal date,
    horainicial time, horafinal time, autorizado bit, tiempo time NULL, tiempod decimal(18,6) NULL);

CREATE TABLE tblsoljustatrasos (id int identity(1,1) primary key, mpcodigo int, fecha date, razon varchar(200), autorizado bit);

CREATE TABLE tblhorasextras (
    id int identity(1,1) primary key, mpcodigo int, fecha date, horassolicitud time, tiposolicitud varchar(20), segundaautorizacion bit);

CREATE TABLE tblredondeominutos (
    id int identity(1,1) primary key, desde int, hasta int, redondeo int, aplicahorasnormales bit, aplicahorasnocturnas bit,
    aplicahorassuplementarias bit, aplicahorasextraordinarias bit);

CREATE TABLE tblresumen_gen (
    id int identity(1,1) primary key, mpcodigo int, fecha date, semuestra int, is_active int, created_by int, created_on datetime,
    hocodigo int, ihcodigo int, numtimbradaadicional int, numeropermisos int, horainicio datetime, horafin datetime,
    numtimbradas int, sabdomfer int);

-- every public property of Procesa.tblresumen, then the columns Program.cs reads and fills
CREATE TABLE tblresumen (
    id int identity(1,1) primary key, fecha date, esfalta bit, numtimbradas int, mpcodigo int, semuestra int, is_active int,
    created_by int, created_on datetime,
    hora1 time, fechahora1 datetime NULL, esadicional1 int, numter1 varchar(20) NULL,
    hora2 time, fechahora2 datetime NULL, esadicional2 int, numter2 varchar(20) NULL,
    hora3 time, fechahora3 datetime NULL, esadicional3 int, numter3 varchar(20) NULL,
    hora4 time, fechahora4 datetime NULL, esadicional4 int, numter4 varchar(20) NULL,
    hora5 time, fechahora5 datetime NULL, esadicional5 int, numter5 varchar(20) NULL,
    hora6 time, fechahora6 datetime NULL, esadicional6 int, numter6 varchar(20) NULL,
    hora7 time, fechahora7 datetime NULL, esadicional7 int, numter7 varchar(20) NULL,
    hora8 time, fechahora8 datetime NULL, esadicional8 int, numter8 varchar(20) NULL,
    hora9 time, fechahora9 datetime NULL, esadicional9 int, numter9 varchar(20) NULL,
    hora10 time, fechahora10 datetime NULL, esadicional10 int, numter10 varchar(20) NULL,
    hora11 time, fechahora11 datetime NULL, esadicional11 int, numter11 varchar(20) NULL,
    hora12 time, fechahora12 datetime NULL, esadicional12 int, numter12 varchar(20) NULL,
    hora13 time, fechahora13 datetime NULL, esadicional13 int, numter13 varchar(20) NULL,
    hora14 time, fechahora14 datetime NULL, esadicional14 int, numter14 varchar(20) NULL,
    hora15 time, fechahora15 datetime NULL, esadicional15 int, numter15 varchar(20) NULL,
    hora16 time, fechahora16 datetime NULL, esadicional16 int, numter16 varchar(20) NULL,
    hora17 time, fechahora17 datetime NULL, esadicional17 int, numter17 varchar(20) NULL,
    hora18 time, fechahora18 datetime NULL, esadicional18 int, numter18 varchar(20) NULL,
    hora19 time, fechahora19 datetime NULL, esadicional19 int, numter19 varchar(20) NULL,
    hora20 time, fechahora20 datetime NULL, esadicional20 int, numter20 varchar(20) NULL,
    hocodigo int, ihcodigo int, numtimbradaadicional int, numeropermisos int, horainicio datetime, horafin datetime,
    sabdomfer int, tienenovedad int, totalhoras time, tiempotrabajo time, tiempoesperado time, horasfalta time,
    horasnormales time, horasnocturnas time, horassuplementarias time, horasextraordinarias time, hayatraso int, numatrasos int,
    sejustificaatraso int, tiempoatraso time, tiempoatraso1 time, tiempoatraso2 time, tiempojustificadoatraso time,
    horasnocturnaspaga time, horassuplementariaspaga time, horasextraordinariaspaga time, tiempojustificado time,
    tiempoinjustificado time NULL, tiempoarecuperar time NULL, tiemposinremuneracion time NULL,
    totalhorasd decimal(18,6), tiempotrabajod decimal(18,6), tiempoesperadod decimal(18,6), tiempofaltad decimal(18,6),
    horasnormalesd decimal(18,6), horasnocturnasd decimal(18,6), horasnocturnaspagad decimal(18,6),
    horassuplementariasd decimal(18,6), horassuplementariaspagad decimal(18,6), horasextraordinariasd decimal(18,6),
    horasextraordinariaspagad decimal(18,6), tiempoatrasod decimal(18,6), tiempojustificadoatrasod decimal(18,6),
    tiempojustificadod decimal(18,6), tiempoinjustificadod decimal(18,6), tiempoarecuperard decimal(18,6),
    tiemposinremuneraciond decimal(18,6));
