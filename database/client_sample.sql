-- A small client database (PostgreSQL database ks_client, owner ks) for the event designer to
-- read: a client connection with data provider "Npgsql" (KSClientDAO.NpgsqlRepository) and the
-- properties Server=127.0.0.1;Port=5432;Database=ks_client;User Id=ks;Password=ks reaches it.
-- scripts/db-start.sh builds it from this file and rebuilds it when the file changes.

CREATE TABLE customers (
    id     int PRIMARY KEY,
    name   varchar(64) NOT NULL,
    region varchar(32) NOT NULL,
    email  varchar(128)
);

CREATE TABLE orders (
    id          int PRIMARY KEY,
    customer_id int NOT NULL REFERENCES customers (id),
    order_date  date NOT NULL,
    amount      numeric(10, 2) NOT NULL,
    shipped     boolean NOT NULL DEFAULT false
);

CREATE VIEW sales_by_region AS
    SELECT c.region, sum(o.amount) AS total
    FROM orders o JOIN customers c ON c.id = o.customer_id
    GROUP BY c.region;

INSERT INTO customers (id, name, region, email) VALUES
    (1, 'Alder Supplies', 'North', 'orders@alder.example'),
    (2, 'Birch Trading', 'South', 'buy@birch.example'),
    (3, 'Cedar Works', 'North', NULL),
    (4, 'Dogwood Ltd', 'West', 'info@dogwood.example');

INSERT INTO orders (id, customer_id, order_date, amount, shipped) VALUES
    (101, 1, '2024-01-15', 120.50, true),
    (102, 2, '2024-01-20', 80.00, true),
    (103, 3, '2024-02-03', 42.25, false),
    (104, 1, '2024-02-10', 310.00, false),
    (105, 4, '2024-03-01', 15.75, true);
