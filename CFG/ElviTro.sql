-- ElviTro database: site users (devices and experts), their billing, orders, transactions,
-- tariffs and expert services. Load it into an empty database (see README).

CREATE TABLE site_users (
  id            INT AUTO_INCREMENT PRIMARY KEY,
  guid          VARCHAR(64)  NOT NULL UNIQUE,
  kind          CHAR(1)      NOT NULL,             -- 'D' device, 'E' expert
  login         VARCHAR(128) NOT NULL DEFAULT '',
  password      VARCHAR(128) NOT NULL DEFAULT '',
  surname       VARCHAR(128) NOT NULL DEFAULT '',
  name          VARCHAR(128) NOT NULL DEFAULT '',
  patronymic    VARCHAR(128) NOT NULL DEFAULT '',
  region        VARCHAR(128) NOT NULL DEFAULT '',
  phone         VARCHAR(64)  NOT NULL DEFAULT '',
  description   TEXT,
  domains       TEXT,
  extra         TEXT,                              -- XML, e.g. <ROOT><Skype>..</Skype></ROOT>
  active        TINYINT      NOT NULL DEFAULT 1,
  online        TINYINT      NOT NULL DEFAULT 0,
  billing_flags INT          NOT NULL DEFAULT 0,   -- bit 1: works without a positive account
  account       DECIMAL(14,2) NOT NULL DEFAULT 0,
  tariff_id     INT          NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE tariffs (
  id   INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(128) NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE expert_services (
  id        INT AUTO_INCREMENT PRIMARY KEY,
  expert_id INT           NOT NULL,                -- site_users.id
  fio       VARCHAR(255)  NOT NULL DEFAULT '',
  price     DECIMAL(14,2) NOT NULL DEFAULT 0,      -- paid by the device
  rate      DECIMAL(14,2) NOT NULL DEFAULT 0,      -- earned by the expert
  type      INT           NOT NULL DEFAULT 0,      -- measurement type
  from_hour INT           NOT NULL DEFAULT 0,
  till_hour INT           NOT NULL DEFAULT 0,      -- 0: till the end of the day
  tariff_id INT           NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE orders (
  id               INT AUTO_INCREMENT PRIMARY KEY,
  device_guid      VARCHAR(64)   NOT NULL,
  expert_guid      VARCHAR(64)   NOT NULL,
  measurement_type INT           NOT NULL DEFAULT 0,
  measurement_id   INT           NOT NULL DEFAULT 0,
  status           INT           NOT NULL DEFAULT 1,
  price            DECIMAL(14,2) NOT NULL DEFAULT 0,
  patient_fn       VARCHAR(255)  NOT NULL DEFAULT '',
  patient_code     VARCHAR(128)  NOT NULL DEFAULT '',
  patient_cn       VARCHAR(128)  NOT NULL DEFAULT '',
  taktika          TEXT,
  committed        TINYINT       NOT NULL DEFAULT 0,
  created          DATETIME      NOT NULL,
  updated          DATETIME      NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE transactions (
  id           INT AUTO_INCREMENT PRIMARY KEY,
  site_user_id INT           NOT NULL,
  time         DATETIME      NOT NULL,
  summa        DECIMAL(14,2) NOT NULL,
  payer_fio    VARCHAR(255)  NOT NULL DEFAULT '',
  order_id     INT           NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;
